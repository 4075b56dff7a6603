/*
 * Immutable record of one entry on an engineer's timeline, with value equality; RelatedEntityId
 * may be null.
 */
using Forge.AI.Abstractions;

namespace Forge.Operations.Abstractions;

public sealed record EngineerTimelineEntry(
    Guid EntryId,
    Guid OrganizationId,
    Guid EngineerId,
    TimelineEntryType Type,
    string Title,
    string Details,
    string Source,
    Guid? RelatedEntityId,
    DateTimeOffset OccurredAt);
