/*
 * Declares immutable records for one spark execution: a request naming the process to run, its
 * result, and references to stored artifacts; RequestId and SparkId appear in all three.
 */
namespace Forge.Messaging.Abstractions;

public sealed record SparkExecutionRequest(
    Guid RequestId,
    Guid OrganizationId,
    Guid SparkId,
    Guid EngineerId,
    Guid MissionId,
    SparkExecutionKind Kind,
    string WorkingDirectory,
    string Executable,
    IReadOnlyList<string> Arguments,
    int TimeoutSeconds,
    string? OutputArtifactName = null);

/// <summary>
/// Artifacts defaults to null, not an empty list, and OutputTruncated defaults to false.
/// </summary>
public sealed record SparkExecutionResult(
    Guid RequestId,
    Guid SparkId,
    bool Succeeded,
    int ExitCode,
    string StandardOutput,
    string StandardError,
    DateTimeOffset StartedAt,
    DateTimeOffset CompletedAt,
    bool TimedOut,
    IReadOnlyList<SparkArtifactReference>? Artifacts = null,
    bool OutputTruncated = false);

/// <summary>
/// Each artifact also carries organization, engineer and mission ids, and Immutable defaults to
/// true.
/// </summary>
public sealed record SparkArtifactReference(
    Guid ArtifactId,
    Guid OrganizationId,
    Guid EngineerId,
    Guid MissionId,
    Guid RequestId,
    Guid SparkId,
    string Name,
    string ContentType,
    long SizeBytes,
    string Sha256,
    DateTimeOffset CreatedAt,
    string StorageProvider,
    bool Immutable = true);
