/*
 * Calls the Anvil's HTTP and SignalR endpoints through one AnvilFactory shared by the class. It
 * covers Spark enrolment, heartbeat and revocation; execution relayed to a Spark connected over
 * the hub; and round trips of engineer records. Those records include rules, knowledge, timeline,
 * journal, intelligence, memory, telemetry, working session, missions, workspace discovery,
 * evidence and authority reviews. The factory and its data directory last for the whole class, so
 * each record test onboards its own engineer. All director calls reuse the factory's cached token.
 * Spark calls send the enrolment credential in a header instead of a bearer token, while the
 * Hammer uses the token from pairing.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Forge.EngineerRegistry.Abstractions;
using Forge.Messaging.Abstractions;
using Forge.NodeRegistry.Abstractions;
using Forge.NodeRegistry.Sqlite;
using Forge.Operations.Abstractions;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;
using TelraZo;

namespace Forge.Server.Tests;

public sealed class HandlerTests(AnvilFactory anvil) : IClassFixture<AnvilFactory>
{
    private static readonly Guid Organization = AnvilFactory.OrganizationId;

    [Fact]
    public async Task SparkCreatedFromAKeyFileEnrolsUnderItsPendingIdBeatsAndIsRevoked()
    {
        var director = await anvil.DirectorAsync();
        // Creation leaves the Spark Pending, and enrolling with its key file approves it under the
        // same SparkId.
        var (created, enrolled) = await anvil.EnrolSparkAsync(director);
        Assert.Equal(SparkEnrollmentState.Pending, created.Spark.State);
        // The file name comes from the friendly name: each space and the # become hyphens, so the
        // name with #1 ends in Build-Box--1.
        Assert.Equal("Build-Box--1.forge-spark", created.KeyFileName);
        Assert.Equal((created.Spark.SparkId, SparkEnrollmentState.Approved), (enrolled.SparkId, enrolled.State));
        // Enrolment sent git twice in different case, and a single lower-case entry remains.
        Assert.Equal(["git"], Assert.Single((await director.GetFromJsonAsync<List<SparkRegistration>>("/api/v1/sparks"))!, spark => spark.SparkId == enrolled.SparkId).Capabilities);

        // The enrolment credential is accepted for heartbeats until revocation, after which the
        // same request gets 401.
        Assert.Equal(HttpStatusCode.Accepted, (await Heartbeat(enrolled)).StatusCode);
        // Enrolment already approved it, so there is nothing pending to approve.
        Assert.Equal(HttpStatusCode.Conflict, (await director.PostAsync($"/api/v1/sparks/{enrolled.SparkId}/approve", null)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await director.PostAsync($"/api/v1/sparks/{enrolled.SparkId}/revoke", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Heartbeat(enrolled)).StatusCode);
    }

    [Fact]
    public async Task ExecuteAnswers409WithoutAConnectedSparkAndRelaysToOneConnectedOverSignalR()
    {
        var (_, spark) = await anvil.EnrolSparkAsync(await anvil.DirectorAsync());
        var hammer = anvil.CreateClient();
        // The Hammer calls execute with the token from pairing, not the director's.
        hammer.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (await anvil.PairHammerAsync()).Token.Token);
        var request = new SparkExecutionRequest(Guid.NewGuid(), Organization, spark.SparkId, Guid.Empty, Guid.Empty, SparkExecutionKind.Git, "/srv/repos", "git", ["rev-parse", "HEAD"], 30);
        var execute = $"/api/v1/spark/sparks/{spark.SparkId}/execute";
        // With no hub connection for the Spark yet, execute answers 409.
        Assert.Equal(HttpStatusCode.Conflict, (await hammer.PostAsJsonAsync(execute, request)).StatusCode);

        // The hub client goes through the test server's in-memory handler. It uses long polling,
        // which needs no WebSocket client, and sends the Spark credential header.
        await using var connection = new HubConnectionBuilder().WithUrl(new Uri(anvil.Server.BaseAddress, $"/hubs/spark?sparkId={spark.SparkId}"), options =>
        {
            options.HttpMessageHandlerFactory = _ => anvil.Server.CreateHandler();
            options.Transports = HttpTransportType.LongPolling;
            options.Headers["X-Forge-Spark-Credential"] = spark.Credential;
        }).Build();
        // Each relayed request is answered by echoing the executable and its arguments as standard
        // output, which the assert below compares.
        connection.On<SparkExecutionRequest, SparkExecutionResult>("Execute", received => new SparkExecutionResult(
            received.RequestId, received.SparkId, true, 0, received.Executable + " " + string.Join(' ', received.Arguments), "", DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, false));
        await connection.StartAsync();

        // The hub registers the Spark after the handshake that StartAsync waits for.
        var response = await hammer.PostAsJsonAsync(execute, request);
        // Retries while the answer is still 409: up to 50 more attempts, 100 ms apart, roughly
        // five seconds.
        for (var attempt = 0; response.StatusCode == HttpStatusCode.Conflict && attempt < 50; attempt++)
        {
            await Task.Delay(100);
            response = await hammer.PostAsJsonAsync(execute, request);
        }
        var result = await response.Content.ReadFromJsonAsync<SparkExecutionResult>();
        Assert.Equal((request.RequestId, "git rev-parse HEAD"), (result!.RequestId, result.StandardOutput));

        // TelraZo Administration revokes by writing the shared registry alone.
        var closed = new TaskCompletionSource();
        connection.Closed += _ => { closed.TrySetResult(); return Task.CompletedTask; };
        // Revocation is written straight into the registry database in the data directory. That
        // alone must make execute answer 409 and close the live hub connection.
        await new SqliteNodeRegistry($"Data Source={Path.Combine(anvil.DataDirectory, "telrazo.db")}").RevokeAsync(spark.SparkId, "administrator", DateTimeOffset.UtcNow);
        Assert.Equal(HttpStatusCode.Conflict, (await hammer.PostAsJsonAsync(execute, request)).StatusCode);
        // Waits up to ten seconds for the hub to close the connection; otherwise WaitAsync throws
        // TimeoutException.
        await closed.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task RulesKnowledgeTimelineAndJournalRoundTrip()
    {
        var director = await anvil.DirectorAsync();
        var engineer = (await AnvilFactory.OnboardAsync(director, "Quinn")).EngineerId;
        // The revision returned by the append must equal the one read back.
        var rules = await (await director.PostAsJsonAsync($"/api/v1/engineers/{engineer}/rules-of-engagement", new AppendRulesOfEngagementRequest("markdown", "# Rules v2", "Dana")))
            .Content.ReadFromJsonAsync<RulesOfEngagementRevision>();
        Assert.Equal(rules, await director.GetFromJsonAsync<RulesOfEngagementRevision>($"/api/v1/engineers/{engineer}/rules-of-engagement"));

        var interview = new KnowledgeInterview(Guid.NewGuid(), engineer, 2, [new KnowledgeAnswer("survival", "Continuity", "What must keep running?", "Invoicing")], DateTimeOffset.UtcNow, "Dana");
        // The interview is accepted with 202 and read back by its id.
        Assert.Equal(HttpStatusCode.Accepted, (await director.PostAsJsonAsync($"/api/v1/engineers/{engineer}/knowledge", interview)).StatusCode);
        Assert.Equal(interview.InterviewId, (await director.GetFromJsonAsync<KnowledgeInterview>($"/api/v1/engineers/{engineer}/knowledge"))!.InterviewId);

        var entry = new EngineerTimelineEntry(Guid.NewGuid(), Organization, engineer, TimelineEntryType.Decision, "Use PDF", "Customers asked", "Hammer", null, DateTimeOffset.UtcNow);
        // An entry naming a different organization is refused with 400, then the matching one is
        // accepted.
        Assert.Equal(HttpStatusCode.BadRequest, (await director.PostAsJsonAsync($"/api/v1/engineers/{engineer}/timeline", entry with { OrganizationId = Guid.NewGuid() })).StatusCode);
        Assert.Equal(HttpStatusCode.Accepted, (await director.PostAsJsonAsync($"/api/v1/engineers/{engineer}/timeline", entry)).StatusCode);
        Assert.Contains((await director.GetFromJsonAsync<List<EngineerTimelineEntry>>($"/api/v1/engineers/{engineer}/timeline"))!, read => read.EntryId == entry.EntryId);

        var journal = new EngineeringJournalEntry(Guid.NewGuid(), Organization, engineer, null, "decision", "Chose PDF export", "Details", "Quinn", DateTimeOffset.UtcNow);
        await director.PostAsJsonAsync($"/api/v1/engineers/{engineer}/journal", journal);
        // Even with limit=5 only one entry exists for this fresh engineer, the one posted.
        Assert.Equal(journal.EntryId, Assert.Single((await director.GetFromJsonAsync<List<EngineeringJournalEntry>>($"/api/v1/engineers/{engineer}/journal?limit=5"))!).EntryId);
    }

    [Fact]
    public async Task IntelligenceMemoryTelemetryAndWorkingSessionRoundTrip()
    {
        var director = await anvil.DirectorAsync();
        var engineer = (await AnvilFactory.OnboardAsync(director, "Vera")).EngineerId;
        var fact = new VerifiedIntelligenceFact(Guid.NewGuid(), Organization, engineer, null, EngineeringFactType.Decision, "Invoices are PDF", "Director direction", Guid.NewGuid(), DateTimeOffset.UtcNow);
        Assert.Equal(HttpStatusCode.Accepted, (await director.PostAsJsonAsync($"/api/v1/engineers/{engineer}/intelligence", fact)).StatusCode);
        Assert.Contains((await director.GetFromJsonAsync<List<VerifiedIntelligenceFact>>($"/api/v1/engineers/{engineer}/intelligence/working"))!, read => read.FactId == fact.FactId);

        var snapshot = new OperationalMemorySnapshot(Guid.NewGuid(), Organization, engineer, 1, 1, 1, 0, 0, 0, 0, "One decision", ["Invoices are PDF"], DateTimeOffset.UtcNow);
        // The engineer in the path differs from the one in the body, and the server answers 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await director.PostAsJsonAsync($"/api/v1/engineers/{Guid.NewGuid()}/memory", snapshot)).StatusCode);
        await director.PostAsJsonAsync($"/api/v1/engineers/{engineer}/memory", snapshot);
        Assert.Equal(snapshot.SnapshotId, (await director.GetFromJsonAsync<OperationalMemorySnapshot>($"/api/v1/engineers/{engineer}/memory"))!.SnapshotId);
        // History holds exactly one snapshot for the engineer.
        Assert.Single((await director.GetFromJsonAsync<List<OperationalMemorySnapshot>>($"/api/v1/engineers/{engineer}/memory/history"))!);

        var telemetry = new ReasoningSessionTelemetry(Guid.NewGuid(), Organization, engineer, null, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, 2048, 100, 50, 900, "openai", true);
        await director.PostAsJsonAsync($"/api/v1/engineers/{engineer}/session-telemetry", telemetry);
        Assert.Equal(telemetry.SessionId, Assert.Single((await director.GetFromJsonAsync<List<ReasoningSessionTelemetry>>($"/api/v1/engineers/{engineer}/session-telemetry"))!).SessionId);

        var working = new EngineerWorkingSession(engineer, Organization, WorkingSessionState.Implementing, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow);
        await director.PutAsJsonAsync($"/api/v1/engineers/{engineer}/working-session", working);
        // The working session is written with PUT and read back with the same state.
        Assert.Equal(WorkingSessionState.Implementing, (await director.GetFromJsonAsync<EngineerWorkingSession>($"/api/v1/engineers/{engineer}/working-session"))!.State);
    }

    [Fact]
    public async Task MissionPutRefusesAStaleVersionAndReadsBack()
    {
        var director = await anvil.DirectorAsync();
        var engineer = (await AnvilFactory.OnboardAsync(director, "Milo")).EngineerId;
        var mission = ServerEndpointTests.Mission(engineer, MissionState.Planned);
        await director.PutAsJsonAsync($"/api/v1/missions/{mission.MissionId}", mission);
        // Sending the same version again with a changed title is 409, so the next write carries
        // Version 2.
        Assert.Equal(HttpStatusCode.Conflict, (await director.PutAsJsonAsync($"/api/v1/missions/{mission.MissionId}", mission with { Title = "Other" })).StatusCode);
        await director.PutAsJsonAsync($"/api/v1/missions/{mission.MissionId}", mission with { State = MissionState.InProgress, Version = 2 });

        Assert.Equal(MissionState.InProgress, (await director.GetFromJsonAsync<EngineerMission>($"/api/v1/missions/{mission.MissionId}"))!.State);
        // Both accepted writes concern one mission, so the engineer has a single non-archived
        // mission.
        Assert.Single((await director.GetFromJsonAsync<List<EngineerMission>>($"/api/v1/engineers/{engineer}/missions?includeArchived=false"))!);
    }

    [Fact]
    public async Task WorkspaceDiscoveryReadsTheOnboardingSnapshotRefusesImportsAndHasNoVerifiedHistory()
    {
        var director = await anvil.DirectorAsync();
        var engineer = (await AnvilFactory.OnboardAsync(director, "Wren")).EngineerId;
        var snapshot = await director.GetFromJsonAsync<WorkspaceDiscoverySnapshot>($"/api/v1/engineers/{engineer}/workspace-discovery");
        // Onboarding leaves a discovery snapshot with no verification and an empty history, and
        // putting the snapshot back is refused with 409.
        Assert.Null(snapshot!.Verification);
        Assert.Equal(HttpStatusCode.Conflict, (await director.PutAsJsonAsync($"/api/v1/engineers/{engineer}/workspace-discovery", snapshot)).StatusCode);
        Assert.Empty((await director.GetFromJsonAsync<List<JsonElement>>($"/api/v1/engineers/{engineer}/workspace-discovery/history"))!);
    }

    [Fact]
    public async Task EvidencePageListsJournalRecordsAndRefusesUnknownCollections()
    {
        var director = await anvil.DirectorAsync();
        var engineer = (await AnvilFactory.OnboardAsync(director, "Ezra")).EngineerId;
        await director.PostAsJsonAsync($"/api/v1/engineers/{engineer}/journal",
            new EngineeringJournalEntry(Guid.NewGuid(), Organization, engineer, null, "note", "Evidence entry", "Details", "Ezra", DateTimeOffset.UtcNow));
        var page = await director.GetFromJsonAsync<JsonElement>($"/api/v1/engineers/{engineer}/evidence/journal");
        Assert.Equal("Evidence entry", page.GetProperty("records")[0].GetProperty("title").GetString());
        // Only known collection names are served; an unknown one is 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await director.GetAsync($"/api/v1/engineers/{engineer}/evidence/passwords")).StatusCode);
    }

    [Fact]
    public async Task AuthorityReviewIsRecordedAgainstTheSnapshotItWasShown()
    {
        var director = await anvil.DirectorAsync();
        var engineer = (await AnvilFactory.OnboardAsync(director, "Ada")).EngineerId;
        var mission = ServerEndpointTests.Mission(engineer, MissionState.InProgress);
        await director.PutAsJsonAsync($"/api/v1/missions/{mission.MissionId}", mission);
        var shown = await director.GetFromJsonAsync<JsonElement>($"/api/v1/engineers/{engineer}/authority-review");
        // The hash shown for the first assignment is the snapshot the review must name.
        var snapshot = shown.GetProperty("assignments")[0].GetProperty("snapshot").GetString()!;

        var review = new AuthorityReviewRequest(mission.MissionId, new string('0', 64), "revoke-assignment", "Rules changed");
        // A hash other than the shown one is 409. With the shown hash the review is accepted and
        // recorded with the director's id as reviewer.
        Assert.Equal(HttpStatusCode.Conflict, (await director.PostAsJsonAsync($"/api/v1/engineers/{engineer}/authority-review", review)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await director.PostAsJsonAsync($"/api/v1/engineers/{engineer}/authority-review", review with { ExpectedSnapshotSha256 = snapshot })).StatusCode);
        var recorded = Assert.Single((await director.GetFromJsonAsync<List<LegacyAuthorityReview>>($"/api/v1/engineers/{engineer}/authority-reviews"))!);
        Assert.Equal((snapshot, AnvilFactory.DirectorId.ToString()), (recorded.SnapshotSha256, recorded.ReviewedBy));
    }

    private Task<HttpResponseMessage> Heartbeat(EnrollSparkResponse spark)
    {
        // Each heartbeat is sent on a fresh client without a bearer token, carrying only the
        // credential header.
        var request = new HttpRequestMessage(HttpMethod.Post, $"/api/v1/operations/sparks/{spark.SparkId}/heartbeat");
        request.Headers.Add("X-Forge-Spark-Credential", spark.Credential);
        return anvil.CreateClient().SendAsync(request);
    }
}
