/*
 * Runs the simulation providers over one SQLite file that holds both the platform registry and the
 * operations store. It seeds an organization and engineer from the complete onboarding request. It
 * then checks what the node, presence and workspace providers derive from the registry. It checks
 * that the in-memory bus stops delivering after unsubscribe. It checks that the portal provider
 * builds one project summary from the engineer's missions.
 */
using Forge.Domain;
using Forge.Operations.Abstractions;
using Forge.Operations.Sqlite;
using Forge.Presence.Abstractions;
using Forge.Registries.Sqlite;
using Forge.Simulation;
using Forge.Tests.Onboarding;
using Microsoft.Data.Sqlite;

namespace Forge.Tests.Simulation;

public sealed class SimulationProvidersTests : IDisposable
{
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"forge-simulation-{Guid.NewGuid():N}.db");

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        File.Delete(_path);
    }

    [Fact]
    public async Task PerUserProvidersDeriveNodesPresenceWorkspaceAndPortalFromTheRegistryAndMissions()
    {
        // 019's per-user mode: the simulation providers over the same SQLite registry and operations store.
        var connectionString = $"Data Source={_path};Cache=Shared;Foreign Keys=True";
        // Both stores share the connection string and so the same file, and each is initialized
        // before any data is written.
        var registry = new SqlitePlatformRegistry(connectionString);
        var operations = new SqliteOperationsStore(connectionString);
        await registry.InitializeAsync();
        await operations.InitializeAsync();
        var request = OnboardingRequests.Complete();
        var (organization, engineer) = (request.Organization, request.Engineer);
        await registry.UpsertOrganizationAsync(organization);
        await registry.UpsertEngineerAsync(engineer);

        var nodes = new MockNodeProvider(registry, registry);
        // The one onboarded engineer yields one node, which carries the node id from the
        // engineer's assignment and is reported online.
        var node = Assert.Single(await nodes.GetNodesAsync());
        Assert.Equal((engineer.NodeAssignment.NodeId, engineer.EngineerId, true), (node.NodeId, node.EngineerId, node.IsOnline));
        Assert.Equal("feature/widget-portal-mission", (await nodes.GetEngineerStatusesAsync())[engineer.EngineerId].Branch);

        // The subscription names the engineer plus an unknown id. Only the registered engineer
        // gets an entry, with a 30-second gap between observation and expiry.
        var presence = await new MockPresenceProvider(registry).GetPresenceAsync(new PresenceSubscription(organization.Id, [engineer.EngineerId, Guid.NewGuid()]));
        Assert.Equal(TimeSpan.FromSeconds(30), presence[engineer.EngineerId].ExpiresAt - presence[engineer.EngineerId].ObservedAt);
        Assert.Single(presence);

        var workspace = new MockWorkspaceProvider(registry);
        Assert.Equal("git@example:portal.git", (await workspace.GetWorkspaceAsync(engineer.EngineerId)).Repository);
        // An unknown engineer makes the workspace provider throw KeyNotFoundException instead of
        // returning null.
        await Assert.ThrowsAsync<KeyNotFoundException>(() => workspace.GetWorkspaceAsync(Guid.NewGuid()));

        var bus = new InMemoryMessageBus();
        var received = new List<string>();
        // Subscribe returns a disposable. After it is disposed the handler gets nothing, so only
        // "first" is recorded.
        var subscription = bus.Subscribe(message => { received.Add(message.Payload); return Task.CompletedTask; });
        await bus.PublishAsync(new ForgeMessage(Guid.NewGuid(), organization.Id, engineer.EngineerId, "note", "first", DateTimeOffset.UtcNow));
        subscription.Dispose();
        await bus.PublishAsync(new ForgeMessage(Guid.NewGuid(), organization.Id, engineer.EngineerId, "note", "second", DateTimeOffset.UtcNow));
        Assert.Equal(["first"], received);

        // The portal reads the states the kernel writes (InProgress, Done, Queued).
        var now = DateTimeOffset.UtcNow;
        // The minute argument (0, 1, 2) gives each mission a later time, and only Done missions
        // get a completion time.
        EngineerMission Mission(string title, MissionState state, int minute) => new(Guid.NewGuid(), organization.Id, engineer.EngineerId, title, title, state, now, now.AddMinutes(minute), state == MissionState.Done ? now : null, 1);
        await operations.UpsertMissionAsync(Mission("Setup", MissionState.Done, 0));
        await operations.UpsertMissionAsync(Mission("Login fix", MissionState.InProgress, 1));
        await operations.UpsertMissionAsync(Mission("Next", MissionState.Queued, 2));
        var portal = new DataDrivenCustomerPortalProvider(registry, registry, operations);
        var project = Assert.Single(await portal.GetProjectsAsync(organization.Id));
        // The InProgress mission is reported as the current one, at 55 percent, in phase "In
        // Progress". The Done mission becomes completed work and the Queued one upcoming work.
        Assert.Equal(("Login fix", 55, "In Progress"), (project.CurrentMission, project.ProgressPercent, project.CurrentPhase));
        Assert.Equal(("Setup", "Next"), (Assert.Single(project.CompletedWork), Assert.Single(project.UpcomingWork)));
        // An organization with no registry entry makes the portal throw KeyNotFoundException.
        await Assert.ThrowsAsync<KeyNotFoundException>(() => portal.GetProjectsAsync(Guid.NewGuid()));
    }
}
