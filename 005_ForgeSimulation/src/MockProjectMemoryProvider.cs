/*
 * Returns a fixed project memory for any engineer id, timestamped six minutes before the call and
 * built anew each time.
 */
using Forge.Domain;
using Forge.Memory.Abstractions;

namespace Forge.Simulation;

public sealed class MockProjectMemoryProvider : IProjectMemoryProvider
{
    public Task<ProjectMemory> GetForEngineerAsync(Guid engineerId, CancellationToken cancellationToken = default)
    {
        var memory = new ProjectMemory(
            engineerId,
            20,
            1,
            1,
            DateTimeOffset.UtcNow.AddMinutes(-6),
            "Project Memory is initialized from the verified onboarding interview and will expand only as evidence is collected.");

        return Task.FromResult(memory);
    }
}
