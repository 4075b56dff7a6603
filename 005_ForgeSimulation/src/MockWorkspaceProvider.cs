/*
 * Builds a workspace snapshot for one registered engineer from their profile, throwing
 * KeyNotFoundException for an unknown id. The branch name uses the same slug rule as the node
 * provider: lowercase, with each non-letter and non-digit character turned into '-'. The three
 * listed entries are fixed text shared by every engineer.
 */
using Forge.Domain;
using Forge.EngineerRegistry.Abstractions;
using Forge.Workspace.Abstractions;

namespace Forge.Simulation;

public sealed class MockWorkspaceProvider(IEngineerRegistry engineerRegistry) : IWorkspaceProvider
{
    public async Task<WorkspaceSnapshot> GetWorkspaceAsync(
        Guid engineerId,
        CancellationToken cancellationToken = default)
    {
        var engineer = await engineerRegistry.GetEngineerAsync(engineerId, cancellationToken).ConfigureAwait(false)
            ?? throw new KeyNotFoundException($"Engineer {engineerId} is not registered.");

        return new WorkspaceSnapshot(
            engineer.EngineerId,
            engineer.ProductOwnership,
            engineer.PrimaryRepository,
            $"feature/{Slug(engineer.ProductOwnership)}-mission",
            $"Continue the verified mission for {engineer.ProductOwnership}",
            ["Completed onboarding", "Versioned Rules of Engagement", "Exported engineer package"],
            engineer.Capabilities);
    }

    private static string Slug(string value) => new(value.ToLowerInvariant()
        .Select(character => char.IsLetterOrDigit(character) ? character : '-')
        .ToArray());
}
