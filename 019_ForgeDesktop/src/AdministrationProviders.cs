/*
 * Adapts the node and engineer registries to the node, presence and workspace provider interfaces.
 * Node lists come straight from INodeRegistry, and engineer statuses are derived from each
 * engineer's most recently heartbeating node. Presence has no backing source: every requested
 * engineer is reported offline, and the watch stream ends at once. Workspace snapshots are built
 * from registered engineer profiles, with no execution context.
 */
using System.Runtime.CompilerServices;
using Forge.Domain;
using Forge.EngineerRegistry.Abstractions;
using Forge.NodeRegistry.Abstractions;
using Forge.Presence.Abstractions;
using Forge.Workspace.Abstractions;

namespace Forge.Desktop;

/// <summary>Explicit administration override.</summary>
public sealed record AnvilAdministrationContext(bool IsAdministration, Guid? OrganizationId);

public sealed class RegistryNodeProvider(INodeRegistry nodeRegistry) : INodeProvider
{
    public Task<IReadOnlyList<NodeRegistration>> GetNodesAsync(CancellationToken cancellationToken = default)
        => nodeRegistry.GetNodesAsync(cancellationToken);

    /// <summary>
    /// Keeps one node per engineer, the one with the latest LastHeartbeatAt. An engineer with an
    /// older offline node and a newer online node therefore reports Online. The stable sort keeps
    /// the earlier registry entry on a heartbeat tie. The remaining string and numeric fields are
    /// fixed at empty and zero.
    /// </summary>
    public async Task<IReadOnlyDictionary<Guid, EngineerStatus>> GetEngineerStatusesAsync(CancellationToken cancellationToken = default)
        => (await nodeRegistry.GetNodesAsync(cancellationToken).ConfigureAwait(false))
            .GroupBy(node => node.EngineerId)
            .Select(group => group.OrderByDescending(node => node.LastHeartbeatAt).First())
            .ToDictionary(node => node.EngineerId, node => new EngineerStatus(
                node.EngineerId,
                node.IsOnline ? EngineerOperationalStatus.Online : EngineerOperationalStatus.Offline,
                string.Empty,
                node.IsOnline ? $"Execution runtime {node.NodeName} is online" : "No execution runtime is online",
                0,
                0,
                node.LastHeartbeatAt));
}

public sealed class AnvilPresenceProvider : IPresenceProvider
{
    public Task<IReadOnlyDictionary<Guid, PresenceSnapshot>> GetPresenceAsync(PresenceSubscription subscription, CancellationToken cancellationToken = default)
    {
        // Every snapshot shares one observation time and expires 30 seconds later. Duplicate
        // engineer IDs make ToDictionary throw.
        var now = DateTimeOffset.UtcNow;
        return Task.FromResult<IReadOnlyDictionary<Guid, PresenceSnapshot>>(subscription.EngineerIds
            .ToDictionary(engineerId => engineerId, engineerId => new PresenceSnapshot(
                subscription.OrganizationId,
                engineerId,
                EngineerActivity.Offline,
                "No active Hammer presence",
                now,
                now.AddSeconds(30))));
    }

    public async IAsyncEnumerable<PresenceSnapshot> WatchPresenceAsync(PresenceSubscription subscription, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Cancellation is checked once, when enumeration starts, and then the stream completes
        // without yielding anything.
        await Task.CompletedTask.ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        yield break;
    }
}

public sealed class AnvilWorkspaceProvider(IEngineerRegistry engineerRegistry) : IWorkspaceProvider
{
    public async Task<WorkspaceSnapshot> GetWorkspaceAsync(Guid engineerId, CancellationToken cancellationToken = default)
    {
        // An unregistered engineer throws rather than getting an empty snapshot.
        var profile = await engineerRegistry.GetEngineerAsync(engineerId, cancellationToken).ConfigureAwait(false)
                      ?? throw new KeyNotFoundException($"Engineer {engineerId} is not registered in this Anvil.");
        return new WorkspaceSnapshot(profile.EngineerId, profile.ProductOwnership, profile.PrimaryRepository, string.Empty, "No active execution context", [], profile.Capabilities);
    }
}
