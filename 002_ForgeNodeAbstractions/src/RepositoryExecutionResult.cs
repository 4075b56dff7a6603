/*
 * Immutable outcome of a repository command, holding a success flag, exit code and output text.
 */
namespace Forge.Node.Abstractions;

public sealed record RepositoryExecutionResult(
    bool Succeeded,
    int ExitCode,
    string Output);
