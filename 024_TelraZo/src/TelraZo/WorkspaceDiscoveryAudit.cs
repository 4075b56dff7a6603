/*
 * Immutable records that describe one workspace discovery for an engineer: its status, who
 * requested it, an optional snapshot, and the Spark request and result pairs kept as evidence.
 */
using Forge.EngineerRegistry.Abstractions;
using Forge.Messaging.Abstractions;

namespace TelraZo;

public sealed record WorkspaceProbe(
    SparkExecutionRequest Request,
    SparkExecutionResult Result);

/// <summary>
/// ConnectEvidence defaults to null, so callers may leave it out; Snapshot and FailureCode may also
/// be null.
/// </summary>
public sealed record WorkspaceDiscoveryEvent(
    Guid DiscoveryId,
    Guid EngineerId,
    string Status,
    string RequestedBy,
    string Binding,
    DateTimeOffset RecordedAt,
    WorkspaceDiscoverySnapshot? Snapshot,
    IReadOnlyList<WorkspaceProbe> Evidence,
    string? FailureCode,
    ConnectWorkspaceEvidence? ConnectEvidence = null);
