/*
 * Immutable record for an engineer's mission in an organization, holding its title, objective,
 * state, timestamps and version, plus optional project, priority, criteria, links to related
 * records and modules. The optional lists default to null, and the computed properties below
 * expose them as non-null lists so callers need no null checks.
 */
namespace Forge.Operations.Abstractions;

public sealed record EngineerMission(
    Guid MissionId,
    Guid OrganizationId,
    Guid EngineerId,
    string Title,
    string Objective,
    MissionState State,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    DateTimeOffset? CompletedAt,
    int Version,
    string Project = "",
    MissionPriority Priority = MissionPriority.Normal,
    string Description = "",
    IReadOnlyList<string>? AcceptanceCriteria = null,
    DateTimeOffset? StartedAt = null,
    IReadOnlyList<Guid>? RelatedEngineeringDecisions = null,
    IReadOnlyList<Guid>? RelatedJournalEntries = null,
    IReadOnlyList<Guid>? RelatedReasoningSessions = null,
    IReadOnlyList<Guid>? RelatedReviews = null,
    Guid? PrimaryModuleId = null,
    IReadOnlyList<Guid>? AffectedModules = null,
    string? CurrentStateReason = null,
    string? Kind = null)
{
    /// <summary>
    /// Each of these accessors returns the shared empty array when its matching parameter is null.
    /// </summary>
    public IReadOnlyList<string> Criteria => AcceptanceCriteria ?? Array.Empty<string>();
    public IReadOnlyList<Guid> EngineeringDecisionIds => RelatedEngineeringDecisions ?? Array.Empty<Guid>();
    public IReadOnlyList<Guid> JournalEntryIds => RelatedJournalEntries ?? Array.Empty<Guid>();
    public IReadOnlyList<Guid> ReasoningSessionIds => RelatedReasoningSessions ?? Array.Empty<Guid>();
    public IReadOnlyList<Guid> ReviewIds => RelatedReviews ?? Array.Empty<Guid>();
    public IReadOnlyList<Guid> AffectedModuleIds
    {
        get
        {
            // An explicitly supplied list takes precedence over PrimaryModuleId, even when that
            // list is empty.
            if (AffectedModules is not null)
            {
                return AffectedModules;
            }

            if (PrimaryModuleId is { } moduleId)
            {
                // With AffectedModules null and PrimaryModuleId set, the result is a new
                // one-element list holding that id, built again on each read.
                return [moduleId];
            }

            return Array.Empty<Guid>();
        }
    }
}
