/*
 * Immutable record of one rebuilt operational memory: per-category counts, a summary, recent
 * verified fact texts and an optional context hash.
 */
namespace Forge.Operations.Abstractions;

public sealed record OperationalMemorySnapshot(Guid SnapshotId, Guid OrganizationId, Guid EngineerId, int Version, int VerifiedFactCount, int DecisionCount, int MissionCount, int JournalEntryCount, int TimelineEntryCount, int ReviewCount, string Summary, IReadOnlyList<string> RecentVerifiedFacts, DateTimeOffset RebuiltAt, string? ContextHash = null);
