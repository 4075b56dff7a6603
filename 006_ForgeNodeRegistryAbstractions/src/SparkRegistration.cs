namespace Forge.NodeRegistry.Abstractions;

/// <summary>
/// Registry record for one enrolled machine. Several fields are optional with defaults, so they can
/// be omitted when constructing; AdvertisedAddresses and InstalledTools may be null, so readers
/// must handle null as well as empty lists. AnvilPort defaults to zero and ObservedAddress to
/// empty.
/// </summary>
public sealed record SparkRegistration(
    Guid SparkId,
    Guid OrganizationId,
    string Name,
    string Platform,
    string Hostname,
    IReadOnlyList<string> Capabilities,
    IReadOnlyList<string> AllowedWorkingDirectories,
    SparkEnrollmentState State,
    DateTimeOffset CreatedAt,
    DateTimeOffset? ApprovedAt,
    DateTimeOffset? LastHeartbeatAt,
    bool IsOnline,
    IReadOnlyList<string>? AdvertisedAddresses = null,
    string ObservedAddress = "",
    int AnvilPort = 0,
    string ConnectionMode = "Outbound TLS",
    DateTimeOffset? RevokedAt = null,
    string? RevokedBy = null,
    string RuntimeVersion = "",
    string AuthorityMode = "FullMachineServiceIdentity",
    IReadOnlyList<string>? InstalledTools = null)
{
    /// <summary>
    /// Formatted view of <see cref="InstalledTools"/> for UI consumption.
    /// Returns "Not yet advertised" when that list is null or empty.
    /// </summary>
    public string InstalledToolsDisplay
        => InstalledTools is { Count: > 0 } ? string.Join(", ", InstalledTools) : "Not yet advertised";
}
