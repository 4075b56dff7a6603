/*
 * Immutable records carrying a repository's detected tooling and commands, a request to check out
 * an engineer for a client, and the resulting checkout with its lease timestamps.
 */
namespace Forge.EngineerRegistry.Abstractions;

/// <summary>
/// Record equality compares these list properties by reference, so two instances with equal list
/// contents are still unequal unless they share the same list objects.
/// </summary>
public sealed record DiscoveredRepository(
    string Name,
    string CurrentBranch,
    IReadOnlyList<string> RecentCommits,
    long SizeBytes,
    IReadOnlyList<string> BuildTools,
    IReadOnlyList<string> Languages,
    IReadOnlyList<string> Frameworks,
    IReadOnlyList<string> Dependencies,
    IReadOnlyList<string> BuildCommands,
    IReadOnlyList<string> TestCommands,
    IReadOnlyList<string> DeploymentCommands);

public sealed record EngineerCheckoutRequest(
    Guid OrganizationId,
    Guid EngineerId,
    Guid EngineeringDirectorId,
    string OwnerDisplayName,
    Guid ClientId,
    string ClientName);

/// <summary>
/// Repeats every request field and adds an identifier plus checkout, renewal and lease-expiry
/// times.
/// </summary>
public sealed record EngineerCheckout(
    Guid CheckoutId,
    Guid OrganizationId,
    Guid EngineerId,
    Guid EngineeringDirectorId,
    string OwnerDisplayName,
    Guid ClientId,
    string ClientName,
    DateTimeOffset CheckedOutAt,
    DateTimeOffset LastRenewedAt,
    DateTimeOffset LeaseExpiresAt);
