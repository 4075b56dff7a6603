/*
 * Runs a RepositoryCommand asynchronously and returns its result record, with optional
 * cancellation.
 */
namespace Forge.Node.Abstractions;

public interface IRepositoryExecutor
{
    Task<RepositoryExecutionResult> ExecuteAsync(RepositoryCommand command, CancellationToken cancellationToken = default);
}
