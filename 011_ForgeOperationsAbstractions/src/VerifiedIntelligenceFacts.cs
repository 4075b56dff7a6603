/*
 * Keeps only durable facts, removes those superseded by another durable fact, drops revocations
 * and historical entries, and returns the rest newest first.
 */
using Forge.AI.Abstractions;

namespace Forge.Operations.Abstractions;

public sealed record VerifiedIntelligenceFact(Guid FactId, Guid OrganizationId, Guid EngineerId, Guid? MissionId, EngineeringFactType Type, string Title, string Evidence, Guid SourceEventId, DateTimeOffset VerifiedAt, IReadOnlyList<Guid>? SupersedesFactIds = null, bool IsRevocation = false, string? MemoryClassification = null, string? Applicability = null);

public static class WorkingKnowledgePolicy
{
    public static bool IsDurable(VerifiedIntelligenceFact fact) => fact.Type is EngineeringFactType.Decision or EngineeringFactType.Convention
        || fact.Applicability == "current-restriction"
        || fact.MemoryClassification is "legacy-explicit-forge-connect-promotion" or "legacy-current-restriction" or "legacy-restriction-review-required";

    public static IReadOnlyList<VerifiedIntelligenceFact> SelectCurrent(IEnumerable<VerifiedIntelligenceFact> source)
    {
        var durable = source.Where(IsDurable).ToArray();
        // Only durable facts' supersession lists count, revocations included, so a revocation
        // retires its targets before being excluded itself.
        var superseded = durable.SelectMany(fact => fact.SupersedesFactIds ?? Array.Empty<Guid>()).ToHashSet();
        // Facts with equal VerifiedAt are ordered by FactId, keeping the output order repeatable.
        return durable.Where(fact => !fact.IsRevocation && fact.Applicability != "historical" && !superseded.Contains(fact.FactId)).OrderByDescending(fact => fact.VerifiedAt).ThenBy(fact => fact.FactId).ToArray();
    }
}
