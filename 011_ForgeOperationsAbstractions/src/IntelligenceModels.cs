using Forge.AI.Abstractions;

namespace Forge.Operations.Abstractions;

/// <summary>
/// Proactive, structured briefing assembled for an engineer at the start of their day.
/// Surfaces what happened, what is waiting, known blockers, and tone-matched context —
/// without requiring the engineer to ask.
/// </summary>
/// <param name="EngineerId">The engineer this briefing is for.</param>
/// <param name="Greeting">Tone-aware opening for the day.</param>
/// <param name="Yesterday">Pipelines or decisions that completed or progressed recently.</param>
/// <param name="WaitingOn">Active pipelines or decisions that are blocking.</param>
/// <param name="KnownBlockers">Operational or preference constraints relevant to current work.</param>
/// <param name="Recommendation">The single most important next action for today.</param>
/// <param name="GeneratedAt">UTC timestamp when this briefing was assembled.</param>
/// <param name="Provider">AI provider used for synthesis.</param>
public sealed record DailyBriefing(
    Guid EngineerId,
    string Greeting,
    IReadOnlyList<string> Yesterday,
    IReadOnlyList<string> WaitingOn,
    IReadOnlyList<string> KnownBlockers,
    string Recommendation,
    DateTimeOffset GeneratedAt,
    string Provider);

/// <summary>
/// Complete exchange between an operator and forge-ops for one directive:
/// the human's input and forge-ops' structured response. This is the canonical durable
/// unit that represents a completed directive session — the thing that gets promoted
/// into long-term memory when valuable.
/// </summary>
/// <param name="Directive">The human-authored directive that started this exchange.</param>
/// <param name="Response">forge-ops' structured response to the directive.</param>
/// <param name="WorkingMemory">
/// The assembled operational context package used for this exchange.
/// Null if context assembly was not performed for this exchange.
/// </param>
/// <param name="Telemetry">
/// AI execution details: model used, token counts, completion time.
/// </param>
public sealed record DirectiveExchange(
    EphemeralReasoningMessage Directive,
    EphemeralReasoningMessage Response,
    WorkingMemoryPackage? WorkingMemory = null,
    ReasoningSessionTelemetry? Telemetry = null,
    IReadOnlyList<AIExecutionRequest>? ExecutionRequests = null,
    string RecommendedNextAction = "",
    string Readiness = "ready");
