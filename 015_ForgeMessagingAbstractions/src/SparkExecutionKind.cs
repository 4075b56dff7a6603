/*
 * Names the execution kinds; all values are distinct except one alias.
 */
namespace Forge.Messaging.Abstractions;

public enum SparkExecutionKind
{
    Terminal,
    Ssh,
    Git,
    Build,
    Test,
    Deploy,
    StageAttachment,
    ReadArtifact,
    SearchArtifact,
    WriteFile,
    /// <summary>
    /// Shares Git's value 1, so the two names cannot be told apart at runtime.
    /// </summary>
    BlueprintCommand = Git,
}
