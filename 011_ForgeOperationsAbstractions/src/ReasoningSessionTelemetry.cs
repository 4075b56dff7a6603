namespace Forge.Operations.Abstractions;

/// <summary>
/// Consolidated telemetry for a completed reasoning session.
/// Written once at session end; not an activity log.
/// </summary>
public sealed record ReasoningSessionTelemetry(
    Guid SessionId,
    Guid OrganizationId,
    Guid EngineerId,
    Guid? MissionId,
    DateTimeOffset StartedAt,
    DateTimeOffset EndedAt,
    int MemorySizeBytes,
    int InputTokens,
    int OutputTokens,
    long DurationMilliseconds,
    string ReasoningProvider,
    bool Completed);

/// <summary>
/// Append-only, matching the record being written once per session. Reads return at most limit
/// entries, 50 by default.
/// </summary>
public interface IReasoningSessionTelemetryStore
{
    Task AppendAsync(ReasoningSessionTelemetry telemetry, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ReasoningSessionTelemetry>> GetRecentAsync(Guid engineerId, int limit = 50, CancellationToken cancellationToken = default);
}
