using Forge.AI.Abstractions;

namespace Forge.Tests.Contracts;

public class AIProviderRouterTests
{
    private sealed class NamedProvider(string name) : IAIProvider
    {
        public string Name => name;

        public Task<AIReasoningResult> ReasonAsync(AIExecutionContext context, CancellationToken cancellationToken = default) =>
            Task.FromResult(new AIReasoningResult(name, 0, 0, DateTimeOffset.UtcNow));
    }

    private static AIExecutionContext Context(string profile) => new(Guid.NewGuid(), Guid.NewGuid(), profile, "model", "secret",
        new WorkingMemoryPackage(Guid.NewGuid(), "", "", "", [], [], [], "", [], "", [], [], [], [], [], 0, 4000, DateTimeOffset.UtcNow), Guid.NewGuid());

    [Fact]
    public async Task RoutesByProfileIgnoringCaseAndRefusesAnUnknownProfile()
    {
        // Keys are "OpenAI" and "Codex". Each provider answers with its own name, so the response
        // shows which one was chosen.
        var router = new AIProviderRouter(new Dictionary<string, IAIProvider> { ["OpenAI"] = new NamedProvider("openai"), ["Codex"] = new NamedProvider("codex") });

        Assert.Equal("openai", (await router.ReasonAsync(Context("openai"))).Response);
        Assert.Equal("codex", (await router.ReasonAsync(Context("CODEX"))).Response);
        // A profile with no provider throws instead of falling back to another provider.
        await Assert.ThrowsAsync<NotSupportedException>(() => router.ReasonAsync(Context("Anthropic")));
    }
}
