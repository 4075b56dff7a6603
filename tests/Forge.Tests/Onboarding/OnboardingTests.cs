/*
 * Exercises engineer onboarding and seed migration end to end against temporary SQLite databases.
 * Each test builds its services through Services, which places one registry behind every store
 * interface, then initializes or migrates before asserting. The first test validates, onboards,
 * exports a package and imports it into a second database. The second checks that migration reads
 * seed files only while the registry is empty, and that it fills unanswered interview questions
 * with pending placeholders. All files live under one temporary directory that Dispose removes.
 */
using System.Text.Json;
using Forge.EngineerRegistry.Abstractions;
using Forge.Onboarding;
using Forge.Registries.Sqlite;
using Microsoft.Data.Sqlite;

namespace Forge.Tests.Onboarding;

public sealed class OnboardingTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance per test, so each test gets its own directory and its databases
    /// and packages never collide with another test's.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("forge-onboarding-").FullName;

    public void Dispose()
    {
        // Pooled SQLite connections may keep the database files open, so the pools are cleared
        // before the recursive delete removes them.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_directory, true);
    }

    // Wired as 019's App wires them: one SqlitePlatformRegistry behind every registry interface.
    private (SqlitePlatformRegistry Registry, EngineerOnboardingService Onboarding, EngineerMigrationService Migration) Services(string database)
    {
        // Each database name maps to a separate file in the temp directory, so two calls with
        // different names give two independent registries.
        var registry = new SqlitePlatformRegistry($"Data Source={Path.Combine(_directory, database)};Cache=Shared;Foreign Keys=True");
        var onboarding = new EngineerOnboardingService(registry, registry, registry, registry, registry, new MockWorkspaceDiscoveryProvider(), new EngineerPackageService());
        return (registry, onboarding, new EngineerMigrationService(registry, registry, registry, onboarding));
    }

    [Fact]
    public async Task ValidatesOnboardsExportsAndImportsThePackageIntoAnotherRegistry()
    {
        var (registry, onboarding, _) = Services("first.db");
        await registry.InitializeAsync();
        var request = OnboardingRequests.Complete();

        // A whitespace-only display name must produce exactly one issue, keyed by its field path.
        var invalid = await onboarding.ValidateAsync(request with { Engineer = request.Engineer with { DisplayName = " " } });
        Assert.Equal("engineer.displayName", Assert.Single(invalid.Issues).Field);

        var packages = Path.Combine(_directory, "packages");
        var result = await onboarding.OnboardAsync(request, packages);
        Assert.Equal(Path.Combine(packages, "Ada.forgeengineer"), result.PackagePath);
        Assert.True(MandatoryKnowledgePolicy.RulesVerified(result.RulesOfEngagement));
        Assert.Equal(nameof(MockWorkspaceDiscoveryProvider), result.Discovery.Provider);
        // A second engineer with a fresh id, onboarded into the same organization, is rejected
        // with InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => onboarding.OnboardAsync(OnboardingRequests.Complete() with { Organization = request.Organization, Engineer = request.Engineer with { EngineerId = Guid.NewGuid() } }, packages));

        var (otherRegistry, otherOnboarding, _) = Services("second.db");
        await otherRegistry.InitializeAsync();
        // The second registry starts empty, so the organization, engineer, rules and interview it
        // holds after this call come from the package file.
        var imported = await otherOnboarding.ImportAsync(result.PackagePath, Path.Combine(_directory, "imported"));
        Assert.Equal((request.Engineer.EngineerId, request.Engineer.NodeAssignment), (imported.Engineer.EngineerId, imported.Engineer.NodeAssignment));
        // The imported rules arrive as revision 1 and carry the same content hash as the exported
        // ones.
        Assert.Equal((1, result.RulesOfEngagement.ContentSha256), (imported.RulesOfEngagement.Revision, imported.RulesOfEngagement.ContentSha256));
        Assert.Equal(result.Interview.Answers, imported.Interview.Answers);
        Assert.Equal("Acme Widget Works", (await otherRegistry.GetOrganizationAsync(request.Organization.Id))!.Name);
    }

    [Fact]
    public async Task MigratesSeedFilesOnlyIntoAnEmptyRegistryAndFillsUnansweredQuestions()
    {
        var (registry, _, migration) = Services("forge.db");
        // On an empty registry, a seed directory that does not exist throws.
        await Assert.ThrowsAsync<DirectoryNotFoundException>(() => migration.EnsureMigratedAsync(Path.Combine(_directory, "missing"), _directory));

        var seeds = Directory.CreateDirectory(Path.Combine(_directory, "SeedData", "Onboarding")).FullName;
        var request = OnboardingRequests.Complete("Lighthouse");
        // The seed answers only one interview question, which leaves the other questions for
        // migration to fill.
        var seed = new { request.Organization, request.Engineer, request.RulesOfEngagement, InterviewAnswers = new Dictionary<string, string> { ["work.blockers"] = "None known." } };
        // Web defaults serialize the property names in camelCase.
        await File.WriteAllTextAsync(Path.Combine(seeds, "lighthouse.forgeonboarding.json"), JsonSerializer.Serialize(seed, new JsonSerializerOptions(JsonSerializerDefaults.Web)));

        // An invalid file after a valid one leaves the registry empty, so the next run still migrates.
        var invalid = Path.Combine(seeds, "zz.forgeonboarding.json");
        // The JSON literal null yields no seed object, and migration rejects it with
        // InvalidDataException.
        await File.WriteAllTextAsync(invalid, "null");
        await Assert.ThrowsAsync<InvalidDataException>(() => migration.EnsureMigratedAsync(seeds, Path.Combine(_directory, "packages")));
        File.Delete(invalid);
        // With the bad file gone, the retry migrates exactly the one seed.
        var result = Assert.Single(await migration.EnsureMigratedAsync(seeds, Path.Combine(_directory, "packages")));
        Assert.Equal("None known.", result.Interview.Answers.Single(answer => answer.QuestionId == "work.blockers").Answer);
        // The survival question had no answer in the seed, so it carries a generated placeholder.
        var placeholder = result.Interview.Answers.Single(answer => answer.QuestionId == "survival");
        Assert.StartsWith("Not yet provided", placeholder.Answer);
        // The placeholder awaits verification; only the answers the interview gave are verified.
        Assert.Equal(KnowledgeDisposition.Pending, placeholder.Disposition);
        Assert.Equal(KnowledgeDisposition.Verified, result.Interview.Answers.Single(answer => answer.QuestionId == "work.blockers").Disposition);
        // Once the registry holds data, a missing seed directory returns an empty result instead
        // of throwing.
        Assert.Empty(await migration.EnsureMigratedAsync(Path.Combine(_directory, "missing"), _directory));
        var engineer = Assert.Single(await registry.GetEngineersAsync(request.Organization.Id));
        Assert.Equal(("Elle", "elle-node", 2), (engineer.DisplayName, engineer.NodeAssignment.NodeName, engineer.Version));
    }
}
