namespace Forge.Presence.Abstractions;

/// <summary>
/// Scope of interest for presence reads/watches: one org, optionally filtered to specific engineers.
/// Subscribers that need only specific people should narrow this — fan-out cost scales with watchers × events.
/// </summary>
/// <param name="OrganizationId">Tenant scope.</param>
/// <param name="EngineerIds">Subset to watch; null = all engineers in org (admins / debugging only).</param>
public sealed record PresenceSubscription(
    Guid OrganizationId,
    IReadOnlyCollection<Guid>? EngineerIds);
