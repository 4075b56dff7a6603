/*
 * Records describing a backup policy: schedule, retention, compression, encryption, health
 * notifications, and its list of destinations.
 */
namespace Forge.Desktop;

public sealed record BackupDestinationConfiguration(string Type, string Name, bool Enabled, string Path);
public sealed record AnvilBackupPolicy(string Schema, string Schedule, int RetentionDays, string Compression, string Encryption, bool HealthNotifications, IReadOnlyList<BackupDestinationConfiguration> Destinations);
