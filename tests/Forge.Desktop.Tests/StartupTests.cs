/*
 * Checks the per-user startup path. Seed JSON for one onboarding and two missions is written into
 * a SeedData folder, and the desktop services are registered against a SQLite file in a temp
 * directory. Every registered service type is resolved, and then PrepareAsync imports the seeds.
 * Afterwards the organization holds exactly the seeded engineer, the queued mission keeps its
 * state, the mission without acceptance criteria is present, and a Done mission exists as well.
 */
using System.Text.Json;
using Forge.EngineerRegistry.Abstractions;
using Forge.Operations.Abstractions;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace Forge.Desktop.Tests;

public sealed class StartupTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("forge-desktop-").FullName;

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(_directory, true);
    }

    [Fact]
    public async Task PerUserModeResolvesEveryServiceMigratesTheSeedFolderAndSeedsOperations()
    {
        var request = DesktopRequests.Onboarding();
        var seeds = Path.Combine(_directory, "SeedData");
        // Web defaults write camelCase property names, and the import reads the seeds in that
        // shape.
        var web = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        Directory.CreateDirectory(Path.Combine(seeds, "Onboarding"));
        Directory.CreateDirectory(Path.Combine(seeds, "Operations"));
        // Interview answers are written as a map from question id to answer text, not as the
        // request's KnowledgeAnswer records.
        await File.WriteAllTextAsync(Path.Combine(seeds, "Onboarding", "ada.forgeonboarding.json"), JsonSerializer.Serialize(new
        {
            request.Organization, request.Engineer, request.RulesOfEngagement,
            InterviewAnswers = request.InterviewAnswers.ToDictionary(answer => answer.QuestionId, answer => answer.Answer)
        }, web));
        var missionId = Guid.NewGuid();
        // State and Priority are written as strings; the "Queued" text has to come back as
        // MissionState.Queued in the assert below.
        await File.WriteAllTextAsync(Path.Combine(seeds, "Operations", "portal.forgemission.json"), JsonSerializer.Serialize(new
        {
            MissionId = missionId, OrganizationId = request.Organization.Id, request.Engineer.EngineerId, Project = "Widget Portal", Title = "Ship the portal",
            Priority = "High", Description = "Ship it.", AcceptanceCriteria = new[] { "Deployed" }, State = "Queued"
        }, web));
        // A seed that leaves out its acceptance criteria is seeded all the same.
        var plainMissionId = Guid.NewGuid();
        await File.WriteAllTextAsync(Path.Combine(seeds, "Operations", "plain.forgemission.json"), JsonSerializer.Serialize(new
        {
            MissionId = plainMissionId, OrganizationId = request.Organization.Id, request.Engineer.EngineerId, Project = "Widget Portal", Title = "Plan the portal",
            Priority = "Normal", Description = "Plan it.", State = "Queued"
        }, web));

        var services = new ServiceCollection();
        DesktopServices.Add(services, _directory, Path.Combine(_directory, "forge.db"), false, null, string.Empty);
        using var provider = services.BuildServiceProvider();
        // Resolving every registered ServiceType shows the container can build all of them, so a
        // missing dependency fails here and not at first use.
        foreach (var descriptor in services) Assert.NotNull(provider.GetRequiredService(descriptor.ServiceType));

        await DesktopServices.PrepareAsync(provider, false, _directory, seeds);

        var engineer = Assert.Single(await provider.GetRequiredService<IEngineerRegistry>().GetEngineersAsync(request.Organization.Id));
        Assert.Equal(request.Engineer.EngineerId, engineer.EngineerId);
        var missions = await provider.GetRequiredService<IMissionStore>().GetMissionsAsync(engineer.EngineerId);
        Assert.Equal(MissionState.Queued, missions.Single(mission => mission.MissionId == missionId).State);
        Assert.Contains(missions, mission => mission.MissionId == plainMissionId);
        // Both seeds are written as Queued, so the Done mission comes from preparation itself.
        Assert.Contains(missions, mission => mission.State == MissionState.Done);
    }
}
