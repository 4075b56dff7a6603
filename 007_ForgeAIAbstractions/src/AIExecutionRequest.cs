/*
 * Carries one requested command: executable, arguments, working directory, timeout, purpose and
 * approval flags.
 */
using System.Text.Json.Serialization;

namespace Forge.AI.Abstractions;

/// <summary>
/// The property attributes map each member to a snake_case JSON key; ArtifactName alone is optional
/// and defaults to null.
/// </summary>
public sealed record AIExecutionRequest(
    [property: JsonPropertyName("spark_hint")] string SparkHint,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("working_directory")] string WorkingDirectory,
    [property: JsonPropertyName("executable")] string Executable,
    [property: JsonPropertyName("arguments")] IReadOnlyList<string> Arguments,
    [property: JsonPropertyName("timeout_seconds")] int TimeoutSeconds,
    [property: JsonPropertyName("purpose")] string Purpose,
    [property: JsonPropertyName("changes_state")] bool ChangesState,
    [property: JsonPropertyName("requires_director_approval")] bool RequiresDirectorApproval,
    [property: JsonPropertyName("artifact_name")] string? ArtifactName = null);
