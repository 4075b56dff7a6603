/*
 * Dispatches each reasoning call to the provider registered under the context's ProviderProfile,
 * and is itself an IAIProvider so callers need not pick one.
 */
namespace Forge.AI.Abstractions;

public sealed class AIProviderRouter(IReadOnlyDictionary<string, IAIProvider> providers) : IAIProvider
{
    /// <summary>
    /// Copies the map with case-insensitive keys, so 'Claude' and 'claude' match; keys that differ
    /// only by case make construction throw.
    /// </summary>
    private readonly IReadOnlyDictionary<string, IAIProvider> _providers = new Dictionary<string, IAIProvider>(providers ?? throw new ArgumentNullException(nameof(providers)), StringComparer.OrdinalIgnoreCase);
    public string Name => "AIProviderRouter";

    public Task<AIReasoningResult> ReasonAsync(AIExecutionContext context, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);

        if (!_providers.TryGetValue(context.ProviderProfile, out var provider))
        {
            throw new NotSupportedException($"No AI provider is configured for profile '{context.ProviderProfile}'.");
        }

        return provider.ReasonAsync(context, cancellationToken);
    }
}
