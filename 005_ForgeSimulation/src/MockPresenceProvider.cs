/*
 * Answers presence queries for a simulator. It asks the engineer registry for an organization's
 * engineers, keeps only those named in the subscription and gives each one an activity picked from
 * its id's hash. Each snapshot expires thirty seconds after the current time. Watching presence
 * returns a stream with no items.
 */
using System.Runtime.CompilerServices;

using Forge.EngineerRegistry.Abstractions;
using Forge.Presence.Abstractions;

namespace Forge.Simulation;

/// <summary>
/// Mock presence provider used by the simulator. Returns deterministic, plausible engineer activity levels
/// derived from each engineer's id.
/// </summary>
public sealed class MockPresenceProvider : IPresenceProvider
{
    /// <summary>
    /// The index into this array is the id hash modulo its length, so adding or reordering entries
    /// changes which activity each engineer gets.
    /// </summary>
    private static readonly EngineerActivity[] Activities =
    [
        EngineerActivity.Active,
        EngineerActivity.Idle,
        EngineerActivity.NeedsCoffee,
        EngineerActivity.InMeeting,
    ];

    private readonly IEngineerRegistry _engineerRegistry;

    public MockPresenceProvider(IEngineerRegistry engineerRegistry)
    {
        _engineerRegistry = engineerRegistry;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyDictionary<Guid, PresenceSnapshot>> GetPresenceAsync(
        PresenceSubscription subscription,
        CancellationToken cancellationToken = default)
    {
        // One timestamp is read once and shared, so every snapshot in a result carries the same
        // times.
        var now = DateTimeOffset.UtcNow;
        // A hash set keeps the per-engineer filter cheap. Subscribed ids that the registry does
        // not return are simply absent from the result.
        var allowedEngineerIds = subscription.EngineerIds.ToHashSet();
        var engineers = await this._engineerRegistry
            .GetEngineersAsync(subscription.OrganizationId, cancellationToken)
            .ConfigureAwait(false);

        return
            engineers
            .Where(engineer => allowedEngineerIds.Contains(engineer.EngineerId))
            .Select(engineer => new PresenceSnapshot(
                subscription.OrganizationId,
                engineer.EngineerId,
                Activities[System.Math.Abs(engineer.EngineerId.GetHashCode()) % Activities.Length],
                null,
                now,
                now.AddSeconds(30)))
            .ToDictionary(snapshot => snapshot.EngineerId);
    }

    /// <inheritdoc />
    public IAsyncEnumerable<PresenceSnapshot> WatchPresenceAsync(
        PresenceSubscription subscription,
        CancellationToken cancellationToken = default)
    {
        return Empty(cancellationToken);
    }

    private static async IAsyncEnumerable<PresenceSnapshot> Empty(
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await Task.CompletedTask.ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        yield break;
    }
}
