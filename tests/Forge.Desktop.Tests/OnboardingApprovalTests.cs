/*
 * Replays the wizard's approval path against the desktop's service graph, backed by a SQLite file
 * in a temp directory for each test. Validation, onboarding, organization configuration, engineer
 * readiness and knowledge promotion run in that order. Each step reads what the earlier steps
 * stored, and the journal is checked at the end.
 */
using Forge.EngineerRegistry.Abstractions;
using Forge.Onboarding.Abstractions;
using Forge.Operations.Abstractions;
using Forge.OrganizationRegistry.Abstractions;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace Forge.Desktop.Tests;

public sealed class OnboardingApprovalTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("forge-approval-").FullName;

    public void Dispose()
    {
        // Pooled connections can keep the database file open, so the pools are cleared before the
        // recursive delete of the directory.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_directory, true);
    }

    /// <summary>The wizard's approval (EngineerOnboardingViewModel.ApproveAsync) over the services the desktop joins.</summary>
    [Fact]
    public async Task ApprovalRegistersTheEngineerFindsItsOnboardingMissionAndPromotesItsKnowledge()
    {
        var services = new ServiceCollection();
        DesktopServices.Add(services, _directory, Path.Combine(_directory, "forge.db"), false, null, string.Empty);
        using var provider = services.BuildServiceProvider();
        // The registry schema has to exist before any service touches the database, so
        // initialisation comes before every other call.
        await provider.GetRequiredService<IRegistryInitializer>().InitializeAsync();
        var onboarding = provider.GetRequiredService<IEngineerOnboardingService>();
        var operations = provider.GetRequiredService<IEngineeringOperationsService>();
        var request = DesktopRequests.Onboarding();

        // A blank DisplayName makes validation fail, and ValidateAsync reports it through IsValid
        // instead of throwing.
        var invalid = await onboarding.ValidateAsync(request with { Engineer = request.Engineer with { DisplayName = "" } });
        Assert.False(invalid.IsValid);

        var result = await onboarding.OnboardAsync(request, provider.GetRequiredService<ForgeRuntimePaths>().EngineerPackageDirectory);
        Assert.Contains(await provider.GetRequiredService<IOrganizationAdministrationService>().GetEngineersAsync(result.Engineer.OrganizationId),
            engineer => engineer.EngineerId == result.Engineer.EngineerId);
        var configurations = provider.GetRequiredService<IOrganizationConfigurationProvider>();
        // A default configuration is saved only when the organization has none, so an existing one
        // is kept. It is in place before EnsureEngineerReadyAsync runs.
        if (await configurations.GetAsync(result.Engineer.OrganizationId) is null)
            await configurations.SaveAsync(OrganizationAdministrationService.DefaultConfiguration(result.Engineer.OrganizationId));
        await operations.EnsureEngineerReadyAsync(result.Engineer.OrganizationId, result.Engineer.EngineerId, result.Engineer.DisplayName, result.Engineer.ProductOwnership);
        var missions = await provider.GetRequiredService<IMissionStore>().GetMissionsAsync(result.Engineer.EngineerId, false);
        // The earliest-created mission already in Done is taken as the onboarding mission. MinBy
        // gives null when no mission is Done, and the next assert catches that.
        var mission = missions.Where(item => item.State is MissionState.Done).MinBy(item => item.CreatedAt);
        Assert.NotNull(mission);
        var promoted = result.Interview.Answers.Where(answer => answer.Disposition == KnowledgeDisposition.Promoted).ToArray();
        Assert.NotEmpty(promoted);
        foreach (var answer in promoted) await operations.PromoteKnowledgeAsync(mission.MissionId, answer.Question, answer.Answer);

        var journal = await provider.GetRequiredService<IEngineeringJournal>().GetEntriesAsync(result.Engineer.EngineerId);
        // Each promoted answer must leave exactly one "Knowledge Promotion" journal entry on that
        // mission, so the count equals promoted.Length.
        Assert.Equal(promoted.Length, journal.Count(entry => entry.Category == "Knowledge Promotion" && entry.MissionId == mission.MissionId));
        Assert.True(File.Exists(result.PackagePath));
    }
}
