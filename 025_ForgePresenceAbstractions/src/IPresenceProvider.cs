namespace Forge.Presence.Abstractions;

/// <summary>
/// Read/watch presence as an in-memory derived view: the latest snapshot per engineer, expired entries dropped.
/// </summary>
public interface IPresenceProvider
{
    /// <summary>Point-in-time snapshot of every engineer in scope who has a non-expired presence record.</summary>
    Task<IReadOnlyDictionary<Guid, PresenceSnapshot>> GetPresenceAsync(
        PresenceSubscription subscription,
        CancellationToken cancellationToken = default);

    /// <summary>Streams updated snapshots within the subscription's organization and engineer scope.</summary>
    IAsyncEnumerable<PresenceSnapshot> WatchPresenceAsync(
        PresenceSubscription subscription,
        CancellationToken cancellationToken = default);
}
