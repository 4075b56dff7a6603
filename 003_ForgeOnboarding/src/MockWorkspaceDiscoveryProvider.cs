/*
 * Builds a placeholder discovery snapshot that lists each of the engineer's repositories without
 * inspecting any of them.
 */
using Forge.EngineerRegistry.Abstractions;
using Forge.OrganizationRegistry.Abstractions;
using Forge.Onboarding.Abstractions;

namespace Forge.Onboarding;

public sealed class MockWorkspaceDiscoveryProvider : IWorkspaceDiscoveryProvider
{
    public Task<WorkspaceDiscoverySnapshot> DiscoverAsync(EngineerProfile engineer, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Every repository gets the same fixed placeholder text, a zero and empty collections.
        var repositories = engineer.AllRepositories
            .Select(repository => new DiscoveredRepository(repository, "discovery/pending-node-connection", ["Repository history awaits verified Node discovery"], 0, ["Pending verified discovery"], ["Pending verified discovery"], [], [], [], [], []))
            .ToArray();
        // The snapshot names this class as its source.
        return Task.FromResult(new WorkspaceDiscoverySnapshot(engineer.EngineerId, repositories, DateTimeOffset.UtcNow, nameof(MockWorkspaceDiscoveryProvider)));
    }
}
