/*
 * An immutable project workbook entry, optionally nested under a parent item and linked to a
 * mission, that tracks estimated against actual minutes and its accountable and contributing
 * engineers.
 */
namespace Forge.Operations.Abstractions;

/// <summary>
/// SortOrder is the only optional parameter and takes 0 when a caller omits it.
/// </summary>
public sealed record ProjectWorkbookItem(
    Guid ItemId,
    Guid OrganizationId,
    Guid ProjectId,
    Guid? ParentItemId,
    WorkbookItemType Type,
    string Title,
    string Details,
    WorkbookItemStatus Status,
    MissionPriority Priority,
    DateTimeOffset? TargetDate,
    int EstimatedMinutes,
    int ActualMinutes,
    Guid? AccountableEngineerId,
    IReadOnlyList<Guid> ContributorEngineerIds,
    Guid? LinkedMissionId,
    bool Verified,
    string CreatedBy,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    int SortOrder = 0);
