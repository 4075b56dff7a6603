namespace Forge.Desktop;

/// <summary>The bot's own place of work: which product repository it owns, the
/// repositories it may pull for reference, and where the repo is checked out on
/// the machine this host reaches.</summary>
public sealed record BotHandoffOwnership(
    string? Product,
    string? PrimaryRepository,
    IReadOnlyList<string> SecondaryRepositories,
    string? NodeName,
    string? Hostname,
    string? OperatingSystem,
    string? Platform,
    string? WorkingDirectory,
    string? RepositoryRoot,
    string? PreferredShell,
    string? SshSecretReference);
