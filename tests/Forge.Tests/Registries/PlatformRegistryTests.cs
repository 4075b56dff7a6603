/*
 * Exercises the SQLite platform registry through its organization, configuration, engineer,
 * checkout, rules and knowledge-interview operations. Each test gets its own database file in the
 * temp directory. Dispose clears the connection pools and then deletes that file. The Engineer
 * helper builds profiles in the test's organization at version 1. Tests check ordering, revision
 * and version counters, optimistic version checks, and the rules for who may renew or release a
 * checkout.
 */
using Forge.Domain;
using Forge.EngineerRegistry.Abstractions;
using Forge.OrganizationRegistry.Abstractions;
using Forge.Registries.Sqlite;
using Microsoft.Data.Sqlite;

namespace Forge.Tests.Registries;

public sealed class PlatformRegistryTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test works on a separate database file.
    /// </summary>
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"forge-registry-{Guid.NewGuid():N}.db");
    private readonly SqlitePlatformRegistry _registry;
    private readonly Guid _organizationId = Guid.NewGuid();

    /// <summary>
    /// Foreign Keys=True turns on SQLite foreign key enforcement, which is off for each connection
    /// unless asked for.
    /// </summary>
    public PlatformRegistryTests() => _registry = new SqlitePlatformRegistry($"Data Source={_path};Cache=Shared;Foreign Keys=True");

    public void Dispose()
    {
        // Pooled connections keep the file open, so the pools are cleared first, or the delete can
        // fail while a handle is still held.
        SqliteConnection.ClearAllPools();
        File.Delete(_path);
    }

    /// <summary>
    /// The name must have at least two characters because the initials are taken with name[..2].
    /// The username is the name in lowercase, for example "Paula" gives "paula" and "Pa". The one
    /// secondary repository and the "forge.builtIn" preference are what the engineer test reads
    /// back.
    /// </summary>
    private EngineerProfile Engineer(string name, EngineerOperationalState state = EngineerOperationalState.Enabled) =>
        new(Guid.NewGuid(), _organizationId, name.ToLowerInvariant(), name, name[..2], "Engineering", "Engineer", "Portal", "git@example:portal.git", ["git@example:docs.git"],
            new NodeAssignment(Guid.NewGuid(), "spark", "host", "Linux", "x64", "/work", "/work/portal", "", "bash"), ["C#"],
            new EngineerPreferences("#55D6BE", "", "default", new Dictionary<string, string> { ["forge.builtIn"] = "no" }), 1, state);

    [Fact]
    public async Task OrganizationAndConfigurationRoundTripAndEachSaveRaisesTheRevision()
    {
        var organization = new Organization(_organizationId, "Acme Widget Works", "AWW", "#55D6BE", "", 0);
        await _registry.UpsertOrganizationAsync(organization);
        // Upserting the same id with a new name replaces the row, so a single organization named
        // "Acme" is expected afterwards.
        await _registry.UpsertOrganizationAsync(organization with { Name = "Acme" });
        IOrganizationConfigurationProvider configurations = _registry;
        // Upserting an organization does not create its configuration, so reading it returns null
        // before the first save.
        Assert.Null(await configurations.GetAsync(_organizationId));

        // The configuration is passed in with revision 0. The first save returns revision 1 and
        // the next save returns 2, so the registry assigns revisions and ignores the value it is
        // given.
        var first = await configurations.SaveAsync(new OrganizationConfiguration(_organizationId, "OpenAI", "gpt", "secret:organization/x/ai-provider", "", 6000, 12, 8, 12, 6, "rules", "memory", 0,
            new ProviderFundingPolicy(0m, "USD", 10m, 50m, 50m, 0m, 0m, "https://billing.example", DateTimeOffset.UtcNow)));
        var second = await configurations.SaveAsync(first with { Model = "gpt-next" });

        Assert.Equal(organization with { Name = "Acme" }, Assert.Single(await _registry.GetOrganizationsAsync()));
        Assert.Null(await _registry.GetOrganizationAsync(Guid.NewGuid()));
        Assert.Equal((1, 2), (first.Revision, second.Revision));
        var stored = await configurations.GetAsync(_organizationId);
        Assert.Equal(("gpt-next", 2, "USD"), (stored!.Model, stored.Revision, stored.ProviderFunding.Currency));
    }

    [Fact]
    public async Task EngineersListByOrganizationAndArchiveRestoresThePreviousStateOnlyAtTheExpectedVersion()
    {
        var paused = Engineer("Paula", EngineerOperationalState.Paused);
        await _registry.UpsertEngineerAsync(paused);
        await _registry.UpsertEngineerAsync(Engineer("Ada"));
        await _registry.UpsertEngineerAsync(Engineer("Other") with { OrganizationId = Guid.NewGuid() });

        // Only the two engineers of this organization are listed, "Ada" before "Paula" even though
        // Paula was inserted first.
        Assert.Equal(["Ada", "Paula"], (await _registry.GetEngineersAsync(_organizationId)).Select(engineer => engineer.DisplayName));
        // CountAsync counts across organizations, so the engineer in the other organization makes
        // it 3.
        Assert.Equal(3, await _registry.CountAsync());
        var stored = await _registry.GetEngineerAsync(paused.EngineerId);
        Assert.Equal(("no", "git@example:docs.git"), (stored!.Preferences.Values["forge.builtIn"], stored.SecondaryRepositories.Single()));

        // Archiving at expected version 1 sets the state to Archived and keeps Paused as the
        // pre-archive state. The version goes from 1 to 2.
        var archived = await _registry.SetArchivedAsync(paused.EngineerId, true, 1, "director");
        Assert.Equal((EngineerOperationalState.Archived, EngineerOperationalState.Paused, 2), (archived.OperationalState, archived.PreArchiveState, archived.Version));
        // Archiving an engineer who is already archived throws, even at the current version 2.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _registry.SetArchivedAsync(paused.EngineerId, true, 2, "director"));
        // Unarchiving at the stale version 1 throws because the stored version is now 2.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _registry.SetArchivedAsync(paused.EngineerId, false, 1, "director"));

        // Unarchiving at version 2 restores Paused, clears the pre-archive state and raises the
        // version to 3.
        var restored = await _registry.SetArchivedAsync(paused.EngineerId, false, 2, "director");
        Assert.Equal((EngineerOperationalState.Paused, null, 3), (restored.OperationalState, restored.PreArchiveState, restored.Version));
        Assert.Equal(EngineerOperationalState.Paused, (await _registry.GetEngineerAsync(paused.EngineerId))!.OperationalState);
    }

    [Fact]
    public async Task CheckoutIsHeldByOneHolderUntilItIsCheckedInReleasedOrItsLeaseLapses()
    {
        var engineer = Engineer("Ada");
        await _registry.UpsertEngineerAsync(engineer);
        var (directorA, clientA, directorB, clientB) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        EngineerCheckoutRequest Request(Guid director, Guid client) => new(_organizationId, engineer.EngineerId, director, "Director", client, "Hammer");

        var first = await _registry.TryCheckoutAsync(Request(directorA, clientA), TimeSpan.FromMinutes(15));
        // A second director asking while the first checkout is held is refused with status
        // "HeldByAnotherDirector".
        var conflict = await _registry.TryCheckoutAsync(Request(directorB, clientB), TimeSpan.FromMinutes(15));
        Assert.True(first.Approved);
        Assert.Equal((false, "HeldByAnotherDirector"), (conflict.Approved, conflict.Status));
        Assert.Equal(first.Checkout, await _registry.GetActiveAsync(engineer.EngineerId));
        // Archiving is refused while the engineer has an active checkout, even at the correct
        // version 1.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _registry.SetArchivedAsync(engineer.EngineerId, true, 1, "director"));

        var checkoutId = first.Checkout!.CheckoutId;
        // A renewal from a director and client pair other than the holder is not approved.
        Assert.False((await _registry.RenewAsync(checkoutId, directorB, clientB, TimeSpan.FromMinutes(15))).Approved);
        var renewed = await _registry.RenewAsync(checkoutId, directorA, clientA, TimeSpan.FromMinutes(30));
        Assert.True(renewed.Approved);
        Assert.True(renewed.Checkout!.LeaseExpiresAt > first.Checkout.LeaseExpiresAt);
        // Check-in needs both the director and the client to match. The holding director with the
        // other client returns false.
        Assert.False(await _registry.CheckInAsync(checkoutId, directorA, clientB));
        Assert.True(await _registry.CheckInAsync(checkoutId, directorA, clientA));
        Assert.Null(await _registry.GetActiveAsync(engineer.EngineerId));

        // The earlier checkout was checked in, so this one is approved. Its zero-length lease has
        // already lapsed, so renewing it reports "Expired".
        var lapsed = await _registry.TryCheckoutAsync(Request(directorB, clientB), TimeSpan.Zero);
        Assert.True(lapsed.Approved);
        Assert.Equal("Expired", (await _registry.RenewAsync(lapsed.Checkout!.CheckoutId, directorB, clientB, TimeSpan.FromMinutes(15))).Status);

        // The lapsed checkout was never checked in, yet this request is approved, so an expired
        // lease does not block a new holder.
        var last = await _registry.TryCheckoutAsync(Request(directorA, clientA), TimeSpan.FromMinutes(15));
        Assert.True(last.Approved);
        // A forced check-in compares only the director. The other director is refused, and the
        // holding director succeeds without giving a client.
        Assert.False(await _registry.ForceCheckInAsync(last.Checkout!.CheckoutId, directorB));
        Assert.True(await _registry.ForceCheckInAsync(last.Checkout.CheckoutId, directorA));
        Assert.Null(await _registry.GetActiveAsync(engineer.EngineerId));
        // History lists all three checkouts newest first, however each one ended.
        Assert.Equal([last.Checkout.CheckoutId, lapsed.Checkout.CheckoutId, checkoutId],
            (await _registry.GetCheckoutHistoryAsync(engineer.EngineerId)).Select(checkout => checkout.CheckoutId));
    }

    [Fact]
    public async Task AppendedRulesAreVersionedVerifiedAndReviewedOnlyAtTheCurrentRevisionAndDigest()
    {
        var engineerId = Guid.NewGuid();
        // Appending rules for an engineer yields revisions 1 and 2, each with its own content
        // digest.
        var first = await _registry.AppendAsync(engineerId, "markdown", "Never push to main without a review.", "Director");
        var second = await _registry.AppendAsync(engineerId, "markdown", "Never deploy on Fridays.", "Director");

        Assert.Equal((1, 2), (first.Revision, second.Revision));
        // History returns the revisions newest first.
        Assert.Equal([2, 1], (await _registry.GetHistoryAsync(engineerId)).Select(rules => rules.Revision));
        Assert.True(MandatoryKnowledgePolicy.RulesVerified(await _registry.GetCurrentAsync(engineerId)));
        Assert.False(MandatoryKnowledgePolicy.RulesVerified(await _registry.AppendAsync(Guid.NewGuid(), "markdown", "TODO", "Director")));
        // Review at the old revision 1 is refused. Revision 2 with revision 1's digest is also
        // refused. Only the current revision paired with its own digest is accepted, and that
        // review marks the rules Promoted.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _registry.ReviewRulesAsync(engineerId, 1, first.ContentSha256, "Director"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => _registry.ReviewRulesAsync(engineerId, 2, first.ContentSha256, "Director"));

        var reviewed = await _registry.ReviewRulesAsync(engineerId, 2, second.ContentSha256, "Director");
        Assert.Equal(KnowledgeDisposition.Promoted, reviewed.Disposition);
    }

    [Fact]
    public async Task TheCurrentKnowledgeInterviewIsTheHighestVersion()
    {
        IKnowledgeInterviewStore interviews = _registry;
        var engineerId = Guid.NewGuid();
        KnowledgeInterview Interview(int version) => new(Guid.NewGuid(), engineerId, version,
            [new KnowledgeAnswer("work.blockers", "Work", "What blocks work?", $"Answer {version}", Disposition: KnowledgeDisposition.Promoted, IsProtected: true)], DateTimeOffset.UtcNow, "Director");

        // Version 2 is appended before version 1, yet it is still returned as current, so the
        // choice follows the version number and not the insertion order.
        await interviews.AppendAsync(Interview(2));
        await interviews.AppendAsync(Interview(1));

        var current = await interviews.GetCurrentAsync(engineerId);
        Assert.Equal((2, "Answer 2", KnowledgeDisposition.Promoted), (current!.Version, current.Answers.Single().Answer, current.Answers.Single().Disposition));
        // An engineer with no interviews gets null rather than an exception.
        Assert.Null(await interviews.GetCurrentAsync(Guid.NewGuid()));
    }
}
