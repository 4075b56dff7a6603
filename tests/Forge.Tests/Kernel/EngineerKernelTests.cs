using Forge.AI.Abstractions;
using Forge.AI.Anthropic;
using Forge.AI.OpenAI;
using Forge.Onboarding;
using Forge.Operations;
using Forge.Operations.Abstractions;
using Forge.Operations.Sqlite;
using Forge.OrganizationRegistry.Abstractions;
using Forge.Registries.Sqlite;
using Forge.Tests.Onboarding;
using Microsoft.Data.Sqlite;

namespace Forge.Tests.Kernel;

public sealed class EngineerKernelTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("forge-kernel-").FullName;

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(_directory, true);
    }

    [Fact]
    public async Task OnboardedEngineerIsMadeReadyTakesADirectiveOnItsMissionAndTheReviewedMissionEndsDone()
    {
        await using var server = await StandInServer.StartAsync();
        using var http = new HttpClient();
        // Wired as 019's App: one registry and one operations store behind every interface, the
        // providers routed by profile, OpenAI pointed at the stand-in.
        var connectionString = $"Data Source={Path.Combine(_directory, "forge.db")};Cache=Shared;Foreign Keys=True";
        var registry = new SqlitePlatformRegistry(connectionString);
        var operations = new SqliteOperationsStore(connectionString);
        var secrets = new StandInServer.Secrets("sk-test");
        var anthropic = new AnthropicProvider(http, secrets);
        var router = new AIProviderRouter(new Dictionary<string, IAIProvider>(StringComparer.OrdinalIgnoreCase)
        {
            ["OpenAI"] = new OpenAIProvider(http, secrets, server.Address("/v1/responses")), ["Anthropic"] = anthropic, ["Claude"] = anthropic
        });
        var workingMemory = new WorkingMemoryBuilder(registry, registry, registry, registry, operations, operations, operations, operations, operations, operations, operations);
        var projectMemory = new ProjectMemoryBuilder(operations, operations, operations, operations, operations);
        var kernel = new EngineerKernel(operations, operations, operations, operations, operations, registry, registry, operations, workingMemory, projectMemory, operations, registry, registry, router);

        await registry.InitializeAsync();
        var request = OnboardingRequests.Complete();
        var (organizationId, engineerId) = (request.Organization.Id, request.Engineer.EngineerId);
        await new EngineerOnboardingService(registry, registry, registry, registry, registry, new MockWorkspaceDiscoveryProvider(), new EngineerPackageService())
            .OnboardAsync(request, Path.Combine(_directory, "packages"));
        await ((IOrganizationConfigurationProvider)registry).SaveAsync(new OrganizationConfiguration(organizationId, "OpenAI", "gpt-5.6", "secret:organization/x/ai-provider", "", 6000, 12, 8, 12, 6, "", "", 0,
            new ProviderFundingPolicy(0m, "USD", 10m, 50m, 50m, 0m, 0m, "", DateTimeOffset.UtcNow)));

        await kernel.EnsureEngineerReadyAsync(organizationId, engineerId, "Ada", "Widget Portal");
        Assert.Equal(MissionState.Done, Assert.Single(await operations.GetMissionsAsync(engineerId)).State);
        Assert.Equal(WorkingSessionState.NoMission, (await operations.GetSessionAsync(engineerId))!.State);

        var mission = await kernel.AssignMissionAsync(organizationId, engineerId, "Fix login", "Fix the portal login redirect");
        Assert.Equal((MissionState.Queued, 2), (mission.State, mission.Version));
        await kernel.TransitionMissionAsync(mission.MissionId, MissionState.Planned, "Planned");
        await kernel.TransitionMissionAsync(mission.MissionId, MissionState.InProgress, "Started");
        await Assert.ThrowsAsync<InvalidOperationException>(() => kernel.TransitionMissionAsync(mission.MissionId, MissionState.Done, "Skip review"));

        var exchange = await kernel.DirectAsync(organizationId, engineerId, "Ada", "Fix the login redirect", mission.MissionId);
        Assert.Equal(("Understood: Fix the login redirect", "ready", "active"), (exchange.Response.Content, exchange.Readiness, exchange.WorkingMemory!.AssignmentState));
        Assert.Equal("OpenAI (gpt-5.6)", exchange.Telemetry!.ReasoningProvider);
        Assert.True(exchange.Telemetry.InputTokens > 0 && exchange.Telemetry.Completed);
        Assert.Contains(await operations.GetEntriesAsync(engineerId), entry => entry.Category == "Engineering Discussion" && entry.MissionId == mission.MissionId);

        await Assert.ThrowsAsync<InvalidOperationException>(() => kernel.ReviewMissionAsync(mission.MissionId, ReviewDisposition.Approved, "Not yet in review"));
        await kernel.RequestReviewAsync(mission.MissionId, "Redirect fixed and verified");
        await kernel.ReviewMissionAsync(mission.MissionId, ReviewDisposition.Approved, "Approved");
        var reviewed = (await operations.GetMissionAsync(mission.MissionId))!;
        Assert.Equal(MissionState.Done, reviewed.State);
        Assert.Single(reviewed.RelatedReviews!);
        Assert.Equal(2, (await operations.GetCurrentAsync(engineerId))!.MissionCount);
    }
}
