/*
 * Holds a provider's reply with token counts and completion time; the optional fields default to
 * empty text, null lists and readiness "ready".
 */
namespace Forge.AI.Abstractions;

public sealed record AIReasoningResult(
    string Response,
    int InputTokens,
    int OutputTokens,
    DateTimeOffset CompletedAt,
    string Assessment = "",
    IReadOnlyList<string>? ImpactAreas = null,
    IReadOnlyList<string>? DurableUpdates = null,
    string RecommendedNextAction = "",
    string Readiness = "ready",
    IReadOnlyList<AIExecutionRequest>? ExecutionRequests = null);
