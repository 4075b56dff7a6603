namespace Forge.Operations.Abstractions;

/// <summary>
/// A single, immutable entry in the durable engineering journal.
/// This is the human-authored layer of engineering memory — notes written by engineers
/// about what happened, what was learned, and what should affect future execution.
///
/// Entries are append-only. They may be soft-retracted but never hard-deleted.
/// Only high-value entries become authoritative organizational memory; the system
/// decides which entries to promote into working memory or the knowledge fabric.
/// </summary>
/// <param name="EntryId">Unique, stable identifier for this journal entry.</param>
/// <param name="OrganizationId">The organization this entry belongs to.</param>
/// <param name="EngineerId">The engineer who authored this entry.</param>
/// <param name="MissionId">Optional — the mission this entry is associated with.</param>
/// <param name="Category">
/// Engineering note category: "discovery", "lesson", "constraint",
/// "preference", "blocker", or any custom category.
/// </param>
/// <param name="Summary">
/// Short human-readable summary. This is the text that appears in reasoning context.
/// Should be concise — full detail belongs in Details.
/// </param>
/// <param name="Details">
/// Optional extended detail. Only the Summary is injected into reasoning context;
/// Details is available for human review and later reference.
/// </param>
/// <param name="RecordedBy">
/// Who recorded this entry: "engineer" for human-authored notes,
/// "system" for auto-extracted entries, or a specific agent ID.
/// </param>
/// <param name="RecordedAt">UTC timestamp when the entry was recorded.</param>
public sealed record EngineeringJournalEntry(
    Guid EntryId,
    Guid OrganizationId,
    Guid EngineerId,
    Guid? MissionId,
    string Category,
    string Summary,
    string Details,
    string RecordedBy,
    DateTimeOffset RecordedAt);
