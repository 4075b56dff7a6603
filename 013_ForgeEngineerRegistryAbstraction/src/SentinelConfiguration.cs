namespace Forge.EngineerRegistry.Abstractions;

/// <summary>
/// Stores the operating mode, monitoring policies and alert recipients for Sentinel.
/// </summary>
public sealed record SentinelConfiguration(
    Guid OrganizationId,
    Guid EngineerId,
    SentinelOperatingMode Mode,
    IReadOnlyList<SentinelMonitoringPolicy> Policies,
    IReadOnlyList<string> AlertRecipients,
    bool RepairRequiresExplicitDirection,
    DateTimeOffset UpdatedAt,
    string UpdatedBy);
