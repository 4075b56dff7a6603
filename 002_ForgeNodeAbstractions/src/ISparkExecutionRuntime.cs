/*
 * Pairs a list of capability strings with an asynchronous call that maps a SparkExecutionRequest
 * to a SparkExecutionResult.
 */
using Forge.Messaging.Abstractions;

namespace Forge.Node.Abstractions;

public interface ISparkExecutionRuntime
{
    IReadOnlyList<string> Capabilities { get; }

    Task<SparkExecutionResult> ExecuteAsync(
        SparkExecutionRequest request,
        CancellationToken cancellationToken = default);
}
