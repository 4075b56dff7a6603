/*
 * Returns the same three canned intelligence items for any engineer id, ignoring the cancellation
 * token and completing synchronously. Each call creates fresh item ids, and the timestamps are
 * relative to the current time, so the items appear 18 minutes, 42 minutes and 2 hours old. Two
 * items are informational and one is a warning that repository facts stay pending. Nothing is
 * stored between calls.
 */
using Forge.Domain;
using Forge.EngineeringIntelligence.Abstractions;

namespace Forge.Simulation;

public sealed class MockEngineeringIntelligenceProvider : IEngineeringIntelligenceProvider
{
    public Task<IReadOnlyList<IntelligenceItem>> GetForEngineerAsync(
        Guid engineerId,
        CancellationToken cancellationToken = default)
    {
        var items = new[]
        {
            new IntelligenceItem(
                Guid.NewGuid(),
                engineerId,
                "Onboarding profile verified",
                "Identity, ownership, ROE, and interview records were accepted through the onboarding service.",
                IntelligenceSeverity.Information,
                DateTimeOffset.UtcNow.AddMinutes(-18)),
            new IntelligenceItem(
                Guid.NewGuid(),
                engineerId,
                "Institutional knowledge preserved",
                "The current engineer package contains an integrity-checked knowledge interview.",
                IntelligenceSeverity.Information,
                DateTimeOffset.UtcNow.AddMinutes(-42)),
            new IntelligenceItem(
                Guid.NewGuid(),
                engineerId,
                "Node discovery pending",
                "Repository facts remain explicitly pending until a verified Node provider is connected.",
                IntelligenceSeverity.Warning,
                DateTimeOffset.UtcNow.AddHours(-2))
        };

        return Task.FromResult<IReadOnlyList<IntelligenceItem>>(items);
    }
}
