/*
 * Immutable record of one message from a speaker over a named transport; MissionId is nullable,
 * and ReasoningSessionId defaults to null so callers may omit it.
 */
using Forge.AI.Abstractions;

namespace Forge.Operations.Abstractions;

public sealed record EphemeralReasoningMessage(
    Guid MessageId,
    Guid OrganizationId,
    Guid EngineerId,
    ReasoningSpeaker Speaker,
    string Content,
    string Transport,
    Guid? MissionId,
    DateTimeOffset SentAt,
    Guid? ReasoningSessionId = null);
