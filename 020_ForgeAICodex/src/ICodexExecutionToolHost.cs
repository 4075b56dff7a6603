/*
 * Declares two asynchronous host operations; each takes an execution context and an optional
 * cancellation token, and returns a string.
 */
using Forge.AI.Abstractions;

namespace Forge.AI.Codex;

public interface ICodexExecutionToolHost
{
    Task<string> ListSparksAsync(
        AIExecutionContext context,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike ListSparksAsync, this also receives the request to execute.
    /// </summary>
    Task<string> ExecuteAsync(
        AIExecutionContext context,
        AIExecutionRequest request,
        CancellationToken cancellationToken = default);
}
