/*
 * Runs the stub server on an OS-chosen loopback port and points the knowledge service at it
 * through FORGE_SYTATO_URL. One base path serves the current reply shape and the /v0 path serves
 * the older one. A new service instance is created after each change to the variable, and the
 * variable is cleared at the end so later tests do not inherit it.
 */
using Forge.Stubs;
using Microsoft.AspNetCore.Builder;

namespace Forge.Desktop.Tests;

public sealed class SytatoTests
{
    [Fact]
    public async Task ReadsArticleAndEscalationRepliesInTheCurrentAndTheOlderShape()
    {
        // Port 0 lets the OS pick a free port; Urls then reports the address actually bound.
        await using var stubs = StubServer.Build(["--urls", "http://127.0.0.1:0"]);
        await stubs.StartAsync();
        var address = stubs.Urls.Single();

        Environment.SetEnvironmentVariable("FORGE_SYTATO_URL", address + "/api/sytato");
        using (var current = new SytatoKnowledgeService())
        {
            var article = await current.AskAsync("How do I rotate the Anvil certificate?");
            // The article id comes back as a slug of the question: lower case, spaces turned into
            // hyphens, and the question mark dropped.
            Assert.Equal(("how-do-i-rotate-the-anvil-certificate", false), (article.ArticleId, article.Escalated));
            Assert.Equal(address + "/api/sytato/articles/how-do-i-rotate-the-anvil-certificate", article.ArticleUrl);
            // A question asking for support is escalated, and the support case id it gets is
            // quoted in the answer text.
            var escalated = await current.AskAsync("I need support with backups");
            Assert.True(escalated.Escalated);
            Assert.StartsWith("SC-", escalated.SupportCaseId);
            Assert.Contains(escalated.SupportCaseId!, escalated.Answer);
        }

        // This base ends in a slash, yet the article URL asserted below still has a single slash
        // before "articles".
        Environment.SetEnvironmentVariable("FORGE_SYTATO_URL", address + "/v0/api/sytato/");
        using (var older = new SytatoKnowledgeService())
        {
            var article = await older.AskAsync("Where are backups kept?");
            Assert.Equal("Article where-are-backups-kept covers: Where are backups kept?", article.Answer);
            Assert.Equal(address + "/v0/api/sytato/articles/where-are-backups-kept", article.ArticleUrl);
            var escalated = await older.AskAsync("Support please");
            // In the older shape the case id appears in SourceLabel, and the answer says that no
            // article was found.
            Assert.Equal($"Support case {escalated.SupportCaseId}", escalated.SourceLabel);
            Assert.StartsWith("No published article", escalated.Answer);
        }
        Environment.SetEnvironmentVariable("FORGE_SYTATO_URL", null);
    }
}
