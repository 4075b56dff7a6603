/*
 * Sends directives through each reasoning provider path and reads Codex account usage. For each
 * test, InitializeAsync starts a local stub server and points environment variables at it: two
 * provider URLs, plus the Codex CLI path set to the stub assembly. DisposeAsync shuts the stub
 * down. The directive test saves an organization configuration once per provider profile, then
 * switches the connection to local Codex. RecordingTools logs each host tool call, so the test can
 * check which tools Codex used, in order.
 */
using Forge.AI.Abstractions;
using Forge.AI.Codex;
using Forge.Operations.Abstractions;
using Forge.Registries.Sqlite;
using Forge.Stubs;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace Forge.Hammer.Tests;

[Collection(AnvilCollection.Name)]
public sealed class ProviderTests(AnvilFixture anvil) : IAsyncLifetime
{
    /// <summary>
    /// Created in InitializeAsync and disposed in DisposeAsync, which xUnit calls around each test.
    /// </summary>
    private WebApplication? _stubs;

    public async Task InitializeAsync()
    {
        // Port 0 lets the system pick a free port; the chosen address is read back from Urls after
        // start.
        _stubs = StubServer.Build(["--urls", "http://127.0.0.1:0"]);
        await _stubs.StartAsync();
        var address = _stubs.Urls.First();
        // Environment variables are process-wide, so the providers pick up these addresses without
        // any other configuration.
        Environment.SetEnvironmentVariable("FORGE_OPENAI_RESPONSES_URL", address + "/v1/responses");
        Environment.SetEnvironmentVariable("FORGE_ANTHROPIC_MESSAGES_URL", address + "/v1/messages");
        Environment.SetEnvironmentVariable("FORGE_CODEX_CLI", typeof(StubServer).Assembly.Location);
    }

    public async Task DisposeAsync() => await _stubs!.DisposeAsync();

    [Fact]
    public async Task ADirectiveReachesTheEngineerThroughEachProviderAndCodexUsesTheHostTools()
    {
        var tools = new RecordingTools();
        using var connection = await anvil.ConnectAsync(tools);
        var engineer = await AnvilFixture.OnboardAsync(connection.Client, "Linus");
        var reference = CertificateSecretVault.CreateReference(anvil.OrganizationId);
        // The secret is stored in the vault under a fresh reference, and the configuration holds
        // only the reference.
        await anvil.Services.GetRequiredService<CertificateSecretVault>().StoreAsync(anvil.OrganizationId, reference, "sk-stand-in");
        var configuration = new Forge.OrganizationRegistry.Abstractions.OrganizationConfiguration(
            anvil.OrganizationId, "OpenAI", "stand-in-model", reference, string.Empty, 8000, 20, 20, 20, 10, string.Empty, string.Empty, 1);

        foreach (var profile in new[] { "OpenAI", "Anthropic" })
        {
            // Each pass saves the same configuration with only the profile changed. The reply must
            // echo the directive, and the telemetry must name the chosen profile.
            await connection.Stores.SaveAsync(configuration with { ProviderProfile = profile });
            var exchange = await DirectAsync();
            Assert.Equal("Understood: Check the ledger service", exchange.Response.Content);
            Assert.StartsWith(profile, exchange.Telemetry!.ReasoningProvider);
        }

        // Local Codex handles the next directive and calls back into the tool host given to the
        // connection.
        connection.UseLocalCodex = true;
        var codex = await DirectAsync();
        Assert.Equal("Codex (Local)", codex.Telemetry!.ReasoningProvider);
        Assert.Contains("returned Build Box", codex.Response.Content);
        // Codex must list the Sparks before executing, and its execute request must name the Spark
        // from that listing.
        Assert.Equal(["list_sparks", "execute"], tools.Calls.Select(call => call.Tool));
        Assert.Equal("Build Box", tools.Calls[1].Request!.SparkHint);

        // The same directive and single-line conversation are sent on every pass.
        Task<DirectiveExchange> DirectAsync() => connection.Kernel.DirectWithConversationAsync(
            anvil.OrganizationId, engineer.EngineerId, engineer.DisplayName, "Check the ledger service",
            ["Engineering Director: Check the ledger service"]);
    }

    [Fact]
    public async Task TheCodexAccountUsageIsReadFromTheCLI()
    {
        // Usage is read through the CLI path set in InitializeAsync, and its reset time must lie
        // in the future.
        var usage = await CodexProvider.ReadAccountUsageAsync();

        Assert.Equal("stand-in", usage.PlanType);
        Assert.Equal(TimeSpan.FromHours(5), usage.Window);
        Assert.True(usage.ResetsAt > DateTimeOffset.UtcNow);
    }

    private sealed class RecordingTools : ICodexExecutionToolHost
    {
        /// <summary>
        /// Calls in arrival order; Request is null for list_sparks.
        /// </summary>
        public List<(string Tool, AIExecutionRequest? Request)> Calls { get; } = [];

        public Task<string> ListSparksAsync(AIExecutionContext context, CancellationToken cancellationToken = default)
        {
            Calls.Add(("list_sparks", null));
            // A fixed listing with one approved Spark, whose name the test expects back as the
            // execute request's hint.
            return Task.FromResult("APPROVED ONLINE SPARKS\nBuild Box | Host=build-01 | Platform=Linux | Runtime=1.0 | FullMachineAuthority=True | PreferredWorkspaces=/srv/ledger");
        }

        public Task<string> ExecuteAsync(AIExecutionContext context, AIExecutionRequest request, CancellationToken cancellationToken = default)
        {
            Calls.Add(("execute", request));
            // The result echoes the Spark hint, so the reply can mention the Spark by name.
            return Task.FromResult($"COMPLETED / Spark={request.SparkHint} / Kind={request.Kind} / Succeeded=True / ExitCode=0");
        }
    }
}
