using Forge.AI.Abstractions;
using Forge.AI.Anthropic;

namespace Forge.Tests.Kernel;

public sealed class AnthropicProviderTests
{
    private static AIExecutionContext Context(string profile) => new(Guid.NewGuid(), Guid.NewGuid(), profile, "claude-sonnet-5", "secret:organization/x/ai-provider",
        new WorkingMemoryPackage(Guid.NewGuid(), "Ada, Product Engineer.", "Rules", "Fix login [High, InProgress]", [], ["Engineering Director: Rotate the portal logs"], [], "", [], "", [], [], [], [], [], 0, 4000, DateTimeOffset.UtcNow), Guid.NewGuid());

    [Fact]
    public async Task ReasonsThroughTheForcedToolCallAndReportsRefusedKeysAndForeignProfiles()
    {
        await using var server = await StandInServer.StartAsync();
        using var http = new HttpClient();
        var provider = new AnthropicProvider(http, new StandInServer.Secrets("sk-ant-test"), server.Address("/v1/messages"));

        var result = await provider.ReasonAsync(Context("Claude"));
        Assert.Equal(("Understood: Rotate the portal logs", "ready"), (result.Response, result.Readiness));
        Assert.True(result.InputTokens > 1000 && result.OutputTokens > 0);
        Assert.Equal("Current work: Fix login [High, InProgress]. Verified facts on record: 0.", result.Assessment);

        await Assert.ThrowsAsync<NotSupportedException>(() => provider.ReasonAsync(Context("OpenAI")));
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => new AnthropicProvider(http, new StandInServer.Secrets(""), server.Address("/v1/messages")).ReasonAsync(Context("Anthropic")));
        Assert.Contains("x-api-key", refused.Message);
    }
}
