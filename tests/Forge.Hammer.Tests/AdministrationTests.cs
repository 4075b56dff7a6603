/*
 * Exercises the Hammer administration calls against the in-process Anvil shared by the collection.
 * It covers users, invitations and Spark keys; customers, projects and modules built from a parsed
 * inventory; a release with its review and approval; the sentinel; the project workbook; and
 * turning a bot hand-off into an onboarding request. Each test signs in a new administrator, and
 * the Anvil may hold other tests' data, so asserts pick their items by id. Calls depend on earlier
 * results: a module needs a project, a release needs a module and a mission, and approval follows
 * the platform review.
 */
using Forge.EngineerRegistry.Abstractions;
using Forge.Operations.Abstractions;

namespace Forge.Hammer.Tests;

[Collection(AnvilCollection.Name)]
public sealed class AdministrationTests(AnvilFixture anvil)
{
    [Fact]
    public async Task TheAdministrationWindowCallsReachTheAnvil()
    {
        // ConnectAsync signs in a new administrator. NoCodexTools throws on use, so nothing in
        // this test may reason through Codex.
        using var connection = await anvil.ConnectAsync(new NoCodexTools());
        var client = connection.Client;
        // OnboardAsync also gives the signed-in administrator access to the new engineer.
        var engineer = await AnvilFixture.OnboardAsync(client, "Morgan");

        // Users and a user invitation file; a Spark key file.
        var userId = Guid.NewGuid();
        await client.SaveAnvilUserAsync(userId, new UpsertAnvilUserRequest("Sam Support", "sam@hammer.test", "EngineeringDirector", true, [engineer.EngineerId], 85m, "usd"));
        // The user is picked out by UserId, because the list holds every user of the shared Anvil.
        Assert.Equal([engineer.EngineerId], (await client.GetAnvilUsersAsync()).Single(user => user.Account.UserId == userId).EngineerIds);
        Assert.StartsWith("forge-user:", (await client.CreateUserInvitationAsync(userId, anvil.Address)).FileContent);
        var spark = await client.CreateSparkAsync("Release Box", anvil.Address);
        Assert.StartsWith("forge-spark:", spark.KeyFileContent);
        // The Spark is revoked straight after creation; only the success of the call is checked.
        await client.RevokeSparkAsync(spark.Spark.SparkId);

        // Customer, project, and a module from a parsed inventory with its knowledge.
        var customer = await client.CreateCustomerAsync(new CreateCustomerRequest("Harbor Bank", "ap@harbor.test", false));
        var project = await client.CreateProjectAsync(new CreateProjectRequest(customer.CustomerId, "Harbor Ledger", "Ledger", ProjectBillingModel.FixedFee, 0m, 0m, "USD", null, null));
        // Assert.Single shows the text yields exactly one module entry. The calls below look keys
        // up in lower case, and Values splits "ledger | shared" into two trimmed items, as the
        // RepositoryPaths assert confirms.
        var entry = Assert.Single(HammerModuleInventory.Parse($"""
            ## Module: Settlement
            - Project: {project.Name}
            - Current Product Engineer: {engineer.DisplayName}
            - Route: /settlement/
            - Purpose: Settles the day's ledger.
            - Authoritative Repositories: ledger | shared
            - Evidence: Nightly settlement job runs at 02:00.
            - Unknowns Requiring Director Review: Who owns the FX feed?
            """));
        // Trimming '/' turns the route "/settlement/" into "settlement".
        var module = await client.CreateModuleAsync(new CreateModuleRequest(project.ProjectId, entry.Name, entry.Value("purpose"), entry.Value("route").Trim('/'),
            engineer.EngineerId, entry.Values("authoritative repositories"), [], [], [], [], [], [], [], []));
        // Two knowledge items are created by hand, which is why the count below is 2 plus the
        // number migration added.
        await client.CreateModuleKnowledgeAsync(module.ModuleId, new CreateModuleKnowledgeRequest(ModuleKnowledgeKind.Decision, "Imported module inventory evidence", entry.Value("evidence"), "Imported.", null, null, null, true, false));
        await client.CreateModuleKnowledgeAsync(module.ModuleId, new CreateModuleKnowledgeRequest(ModuleKnowledgeKind.Requirement, "Director review required", entry.Value("unknowns requiring director review"), "Imported.", null, null, null, false, false));
        // Migrated reports how many of the engineer's knowledge items were added to the module.
        var migration = await client.MigrateEngineerKnowledgeToModuleAsync(module.ModuleId, engineer.EngineerId);
        Assert.Equal(["ledger", "shared"], module.RepositoryPaths);
        Assert.True(migration.Migrated > 0);
        Assert.Equal(2 + migration.Migrated, (await connection.Stores.GetModuleKnowledgeAsync(module.ModuleId)).Count);

        // A release with its platform review and the Director's approval.
        var mission = await ((IEngineeringOperationsService)connection.Kernel).AssignMissionAsync(new MissionAssignment(
            anvil.OrganizationId, engineer.EngineerId, engineer.ProductOwnership, "Ship settlement", MissionPriority.High, "Ship it.", []));
        var release = await client.CreateModuleReleaseAsync(new CreateReleaseCandidateRequest(module.ModuleId, mission.MissionId, engineer.EngineerId, "1.4", ["abc123"], ["Settle.cs"], ["tests green"], [], "Revert abc123.", []));
        // The review reuses the release's commit "abc123" and its PlatformVersion, and its
        // Approved disposition comes before the Director's approval.
        await client.ReviewModuleReleaseAsync(release.ReleaseCandidateId, new CreatePlatformReviewRequest(engineer.EngineerId, "abc123", release.PlatformVersion, PlatformReviewDisposition.Approved, [], ["tests green"], [], "Compatible."));
        await client.ApproveModuleReleaseAsync(release.ReleaseCandidateId);
        // The status is read back from the full release list, picked out by ReleaseCandidateId.
        Assert.Equal(ModuleReleaseStatus.Approved, (await client.GetModuleReleasesAsync()).Single(item => item.ReleaseCandidateId == release.ReleaseCandidateId).Status);

        // Sentinel.
        var sentinel = (await client.GetSentinelAsync())!;
        // The with expression copies the current sentinel, so only Mode and AlertRecipients
        // change. The saved result still requires explicit direction for repairs.
        var saved = await client.SaveSentinelAsync(sentinel with { Mode = SentinelOperatingMode.Paused, AlertRecipients = ["ops@hammer.test"] });
        Assert.Equal(SentinelOperatingMode.Paused, (await client.GetSentinelAsync())!.Mode);
        Assert.True(saved.RepairRequiresExplicitDirection);
    }

    [Fact]
    public async Task TheWorkbookWindowAddsUpdatesAndMovesItems()
    {
        using var client = await anvil.SignInAdministratorAsync();
        var project = await client.CreateProjectAsync(new CreateProjectRequest(null, "Roadmap", "Roadmap", ProjectBillingModel.Internal, 0m, 0m, "USD", null, null));
        var section = await client.CreateWorkbookItemAsync(project.ProjectId, new CreateWorkbookItemRequest(WorkbookItemType.Section, "Launch", "", WorkbookItemStatus.NeedsReview, MissionPriority.Standard));
        // Both tasks sit under the section through ParentItemId, with SortOrder 0 and 1. Their
        // other fields keep the request's defaults.
        var first = await client.CreateWorkbookItemAsync(project.ProjectId, new CreateWorkbookItemRequest(WorkbookItemType.Task, "Write docs", "", ParentItemId: section.ItemId, SortOrder: 0));
        var second = await client.CreateWorkbookItemAsync(project.ProjectId, new CreateWorkbookItemRequest(WorkbookItemType.Task, "Cut release", "", ParentItemId: section.ItemId, SortOrder: 1));

        // first is still the record as it was created. That is why the later update made from it
        // repeats Completed and Verified: otherwise their original values would be sent back.
        await client.UpdateWorkbookItemAsync(first with { Status = WorkbookItemStatus.Completed, Verified = true });
        // Moving "Cut release" up renumbers the two siblings, as ProjectWorkbookWindow.MoveAsync does.
        await client.UpdateWorkbookItemAsync(second with { SortOrder = 0 });
        await client.UpdateWorkbookItemAsync(first with { Status = WorkbookItemStatus.Completed, Verified = true, SortOrder = 1 });

        var items = await client.GetWorkbookAsync(project.ProjectId);
        // After the swap, ordering the section's children by SortOrder gives "Cut release" and
        // then "Write docs".
        Assert.Equal(["Cut release", "Write docs"], items.Where(item => item.ParentItemId == section.ItemId).OrderBy(item => item.SortOrder).Select(item => item.Title));
        Assert.True(items.Single(item => item.ItemId == first.ItemId).Verified);
    }

    [Fact]
    public async Task ABotHandoffBecomesAnOnboardingRequestAndOneMissingAFieldIsRefused()
    {
        using var client = await anvil.SignInAdministratorAsync();
        var organization = (await client.GetOrganizationAsync())!;

        var request = HammerBotOnboarding.Build(AnvilFixture.BotHandoff("Iris"), organization, "hammer:test", null);
        var result = await client.OnboardEngineerAsync(request);

        Assert.Equal("Iris", result.Engineer.DisplayName);
        // The hand-off leaves preferredShell null, yet the request carries "bash", so Build fills
        // in that shell.
        Assert.Equal("bash", request.Engineer.NodeAssignment.PreferredShell);
        // The critical memory flagged protectedMemory in the hand-off becomes a protected
        // interview answer under its own id.
        Assert.Contains(result.Interview.Answers, answer => answer.QuestionId == "ledger.close-window" && answer.IsProtected);
        // The property is removed together with its trailing comma so the JSON stays valid. The
        // refusal therefore comes from the missing role and not from a parse error.
        var missingRole = AnvilFixture.BotHandoff("Iris").Replace("\"role\":\"Product Engineer\",", string.Empty);
        Assert.Throws<InvalidDataException>(() => HammerBotOnboarding.Build(missingRole, organization, "hammer:test", null));
    }
}
