/*
 * Immutable record holding platform, hostname, capabilities, allowed working directories and
 * addresses; version defaults to empty, authority mode to "FullMachineServiceIdentity", installed
 * tools to null.
 */
namespace Forge.NodeRegistry.Abstractions;

public sealed record SparkRuntimeAdvertisement(
    string Platform,
    string Hostname,
    IReadOnlyList<string> Capabilities,
    IReadOnlyList<string> AllowedWorkingDirectories,
    IReadOnlyList<string> AdvertisedAddresses,
    string RuntimeVersion = "",
    string AuthorityMode = "FullMachineServiceIdentity",
    IReadOnlyList<string>? InstalledTools = null);
