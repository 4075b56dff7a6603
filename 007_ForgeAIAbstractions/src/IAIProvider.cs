/*
 * Contract for reasoning backends, which AIProviderRouter both implements and delegates to.
 */
namespace Forge.AI.Abstractions;

public interface IAIProvider
{
    string Name { get; }

    Task<AIReasoningResult> ReasonAsync(AIExecutionContext context, CancellationToken cancellationToken = default);
}
