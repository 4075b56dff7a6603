namespace Forge.Presence.Abstractions;

/// <summary>
/// Point-in-time presence observed for one engineer. TTL-bound; never persisted.
/// </summary>
/// <param name="OrganizationId">Tenant scope.</param>
/// <param name="EngineerId">Engineer this snapshot concerns.</param>
/// <param name="Activity">Inferred activity.</param>
/// <param name="Detail">Optional short human-readable hint (e.g. "editing auth/session.go"); free to omit.</param>
/// <param name="ObservedAt">Wall-clock time the input was observed.</param>
/// <param name="ExpiresAt">When this snapshot should be considered stale.</param>
public sealed record PresenceSnapshot(
    Guid OrganizationId,
    Guid EngineerId,
    EngineerActivity Activity,
    string? Detail,
    DateTimeOffset ObservedAt,
    DateTimeOffset ExpiresAt)
{
    /// <summary>True if this snapshot should be ignored by consumers as of <paramref name="now"/>.</summary>
    public bool IsExpired(DateTimeOffset now) => now >= ExpiresAt;
}
