/*
 * Immutable record assigning a mission to one engineer; both module fields default to null, and
 * its list fields are compared by reference under record equality.
 */
using Forge.AI.Abstractions;

namespace Forge.Operations.Abstractions;

public sealed record MissionAssignment(
    Guid OrganizationId,
    Guid EngineerId,
    string Project,
    string Title,
    MissionPriority Priority,
    string Description,
    IReadOnlyList<string> AcceptanceCriteria,
    Guid? PrimaryModuleId = null,
    IReadOnlyList<Guid>? AffectedModuleIds = null);
