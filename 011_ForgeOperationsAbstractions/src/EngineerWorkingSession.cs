/*
 * Immutable record of an engineer's session state in an organization, with start and last-update
 * times.
 */
using Forge.AI.Abstractions;

namespace Forge.Operations.Abstractions;

public sealed record EngineerWorkingSession(
    Guid EngineerId,
    Guid OrganizationId,
    WorkingSessionState State,
    DateTimeOffset StartedAt,
    DateTimeOffset UpdatedAt);
