/*
 * Drives an in-process Anvil through its HTTP API end to end, one scenario per test: device
 * pairing and user invitations, customers and projects, module releases, engineer onboarding and
 * checkout, session billing, the sentinel, mission reviews and spark attachment downloads. Each
 * test signs in as the director through the shared AnvilFactory, creates what it needs, then
 * checks status codes and read-back values. The factory is a class fixture, so state from earlier
 * tests persists. Tests therefore create fresh engineers, projects and ids, and count whole
 * collections only when those belong to an object the test just made.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using Forge.EngineerRegistry.Abstractions;
using Forge.Operations.Abstractions;
using TelraZo;

namespace Forge.Server.Tests;

public sealed class ServerEndpointTests(AnvilFactory anvil) : IClassFixture<AnvilFactory>
{
    /// <summary>
    /// Records built here, such as missions and reviews, carry this organization so they match the
    /// one the factory provisions.
    /// </summary>
    private static readonly Guid Organization = AnvilFactory.OrganizationId;

    [Fact]
    public async Task HammerPairingGivesADeviceCredentialThatAloneYieldsNoUserToken()
    {
        var paired = await anvil.PairHammerAsync();
        Assert.Equal("HammerDevice", paired.Token.Role);
        // The device-role token is enough for a plain read such as the spark list, which must
        // answer 200.
        var device = anvil.CreateClient();
        device.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", paired.Token.Token);
        Assert.Equal(HttpStatusCode.OK, (await device.GetAsync("/api/v1/sparks")).StatusCode);

        var client = anvil.CreateClient();
        // A token request with only the hammer id and device credential, with no user id or user
        // credential, must be refused with 401, and so must one with a forged credential.
        var deviceOnly = await client.PostAsJsonAsync("/api/v1/auth/hammer-token", new TrustedHammerTokenRequest(paired.Hammer.HammerId, paired.Credential));
        Assert.Equal(HttpStatusCode.Unauthorized, deviceOnly.StatusCode);
        var wrong = await client.PostAsJsonAsync("/api/v1/auth/hammer-token", new TrustedHammerTokenRequest(paired.Hammer.HammerId, "forged"));
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
    }

    [Fact]
    public async Task UserInvitationFileRedeemsOnceIntoAHammerSessionLimitedToGrantedEngineers()
    {
        var director = await anvil.DirectorAsync();
        var granted = await AnvilFactory.OnboardAsync(director, "Iris");
        await AnvilFactory.OnboardAsync(director, "Ivan");
        var userId = Guid.NewGuid();
        // The user is granted only the first engineer; the second exists so the final visibility
        // check shows filtering rather than an organization with one engineer.
        await director.PutAsJsonAsync($"/api/v1/users/{userId}", new UpsertAnvilUserRequest("Uma User", "uma@acme.example", "EngineeringDirector", true, [granted.EngineerId]));
        var invitation = await (await director.PostAsJsonAsync($"/api/v1/users/{userId}/invitation", new CreateAnvilUserInvitationRequest("https://anvil.acme.example:8443/join")))
            .Content.ReadFromJsonAsync<CreateAnvilUserInvitationResponse>();
        // The file name is expected to come from the display name with its space turned into a
        // hyphen, and the URL inside the file to drop the path the director supplied while keeping
        // scheme, host and port.
        Assert.Equal("Uma-User.forge-invite", invitation!.FileName);
        var file = AnvilFactory.ReadKeyFile<HammerUserKeyFileToken>(invitation.FileContent);
        Assert.Equal(("https://anvil.acme.example:8443", Organization), (file.AnvilUrl, file.OrganizationId));

        var hammerId = Guid.NewGuid();
        // The same request object is sent again below with only the hammer id changed.
        var redeem = new RedeemAnvilUserInvitationRequest(hammerId, "", file.InvitationCode, "Uma's Hammer", "WS-02");
        var redeemed = await (await anvil.CreateClient().PostAsJsonAsync("/api/v1/auth/redeem-user-invitation", redeem))
            .Content.ReadFromJsonAsync<RedeemAnvilUserInvitationResponse>();
        // A second redemption of the same invitation code, even from a new hammer, must be refused
        // with 400, so the code is single use.
        var reused = await anvil.CreateClient().PostAsJsonAsync("/api/v1/auth/redeem-user-invitation", redeem with { HammerId = Guid.NewGuid() });
        Assert.Equal(HttpStatusCode.BadRequest, reused.StatusCode);

        // Renewal pairs the device credential with the user id and user credential from the
        // redemption; this combination, unlike the device credential alone in the pairing test,
        // yields a user token.
        var renewed = await anvil.CreateClient().PostAsJsonAsync("/api/v1/auth/hammer-token",
            new TrustedHammerTokenRequest(hammerId, redeemed!.DeviceCredential, userId, redeemed.Credential));
        var user = anvil.CreateClient();
        user.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (await renewed.Content.ReadFromJsonAsync<TokenResponse>())!.Token);
        var visible = await user.GetFromJsonAsync<List<EngineerProfile>>("/api/v1/engineers");
        // Of the two engineers onboarded here, only the granted one is visible to the user's
        // token.
        Assert.Equal([granted.EngineerId], visible!.Select(engineer => engineer.EngineerId));
    }

    [Fact]
    public async Task CustomersProjectsAndWorkbookItemsAreCreatedAndReadBack()
    {
        var director = await anvil.DirectorAsync();
        // The customer name is sent padded with spaces and is expected back trimmed.
        var customer = await (await director.PostAsJsonAsync("/api/v1/customers", new CreateCustomerRequest(" Globex ", "ap@globex.example", true)))
            .Content.ReadFromJsonAsync<CustomerAccount>();
        Assert.Equal("Globex", (await director.GetFromJsonAsync<CustomerAccount>($"/api/v1/customers/{customer!.CustomerId}"))!.Name);

        var project = await (await director.PostAsJsonAsync("/api/v1/projects", new CreateProjectRequest(customer.CustomerId, "Portal", "Customer portal",
            ProjectBillingModel.HumanAndAiAtInvoice, 150, 0, "usd", "https://dev.globex.example/", null))).Content.ReadFromJsonAsync<EngineeringProject>();
        // The server is expected to upper-case the currency and drop the trailing slash from the
        // development URL; the next assert relies on record equality to show the stored project
        // matches the returned one field by field.
        Assert.Equal(("USD", "https://dev.globex.example"), (project!.Currency, project.DevelopmentUrl));
        Assert.Equal(project, await director.GetFromJsonAsync<EngineeringProject>($"/api/v1/projects/{project.ProjectId}"));
        // A project naming a customer id that does not exist must be rejected with 400.
        var foreign = await director.PostAsJsonAsync("/api/v1/projects", new CreateProjectRequest(Guid.NewGuid(), "X", "", ProjectBillingModel.Internal, 0, 0, "", null, null));
        Assert.Equal(HttpStatusCode.BadRequest, foreign.StatusCode);

        var item = await (await director.PostAsJsonAsync($"/api/v1/projects/{project.ProjectId}/workbook", new CreateWorkbookItemRequest(WorkbookItemType.Task, "Login page", "Build the sign-in")))
            .Content.ReadFromJsonAsync<ProjectWorkbookItem>();
        Assert.Equal("Login page", (await director.GetFromJsonAsync<ProjectWorkbookItem>($"/api/v1/workbook/{item!.ItemId}"))!.Title);
        // Single holds because this project was created in this test, so no other test can have
        // added items to it.
        Assert.Single((await director.GetFromJsonAsync<List<ProjectWorkbookItem>>($"/api/v1/projects/{project.ProjectId}/workbook"))!);
    }

    [Fact]
    public async Task ModuleReleaseNeedsAnApprovingPlatformReviewBeforeApproval()
    {
        var director = await anvil.DirectorAsync();
        var engineer = await AnvilFactory.OnboardAsync(director, "Mona");
        var module = await (await director.PostAsJsonAsync("/api/v1/modules", new CreateModuleRequest(null, "Billing", "Invoices", "/billing/", engineer.EngineerId,
            ["billing"], null, null, null, null, null, null, null, null))).Content.ReadFromJsonAsync<EngineeringModule>();
        // The route is expected without its surrounding slashes, and a new module starts in Draft.
        Assert.Equal(("billing", ModuleLifecycleStatus.Draft), (module!.Route, module.Status));
        await director.PostAsJsonAsync($"/api/v1/modules/{module.ModuleId}/knowledge", new CreateModuleKnowledgeRequest(ModuleKnowledgeKind.Fact, "Rounding", "Away from zero", "spec", null, null, null, true, false));
        Assert.Single((await director.GetFromJsonAsync<List<ModuleKnowledgeEntry>>($"/api/v1/modules/{module.ModuleId}/knowledge"))!);

        var mission = Mission(engineer.EngineerId, MissionState.InProgress);
        await director.PutAsJsonAsync($"/api/v1/missions/{mission.MissionId}", mission);
        // The version is sent padded; the review below names it trimmed, along with the same
        // commit id.
        var release = await (await director.PostAsJsonAsync("/api/v1/module-releases", new CreateReleaseCandidateRequest(module.ModuleId, mission.MissionId, engineer.EngineerId,
            " 1.2.0 ", ["abc123"], ["Invoice.cs"], ["tests pass"], [], "Redeploy 1.1.0", []))).Content.ReadFromJsonAsync<ModuleReleaseCandidate>();
        // Approving with no platform review yet must answer 409 Conflict.
        Assert.Equal(HttpStatusCode.Conflict, (await director.PostAsync($"/api/v1/module-releases/{release!.ReleaseCandidateId}/approve", null)).StatusCode);

        // An approving review naming the release's commit and version is what lets the second
        // approve call succeed.
        await director.PostAsJsonAsync($"/api/v1/module-releases/{release.ReleaseCandidateId}/reviews", new CreatePlatformReviewRequest(engineer.EngineerId, "abc123", "1.2.0",
            PlatformReviewDisposition.Approved, ["api"], ["tests pass"], [], "Compatible"));
        var approved = await (await director.PostAsync($"/api/v1/module-releases/{release.ReleaseCandidateId}/approve", null)).Content.ReadFromJsonAsync<ModuleReleaseCandidate>();
        Assert.Equal(ModuleReleaseStatus.Approved, approved!.Status);
    }

    [Fact]
    public async Task EngineerOnboardingRefusesAnEmptyFieldAndAcceptsACompleteRequest()
    {
        var director = await anvil.DirectorAsync();
        var request = AnvilFactory.Onboarding("Nell");
        // A department of only whitespace counts as empty, and the 400 body names the failing
        // field by its path.
        var refused = await director.PostAsJsonAsync("/api/v1/engineers/onboarding", request with { Engineer = request.Engineer with { Department = " " } });
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Contains("engineer.department", await refused.Content.ReadAsStringAsync());

        // A complete onboarding for the same name then succeeds and reads back with that display
        // name.
        var engineer = await AnvilFactory.OnboardAsync(director, "Nell");
        Assert.Equal("Nell", (await director.GetFromJsonAsync<EngineerProfile>($"/api/v1/engineers/{engineer.EngineerId}"))!.DisplayName);
    }

    [Fact]
    public async Task CheckoutIsRefusedWhileAnotherHammerHoldsTheEngineerAndRenewedOnlyByTheHolder()
    {
        var director = await anvil.DirectorAsync();
        var engineer = await AnvilFactory.OnboardAsync(director, "Cole");
        // Two distinct hammer ids: the first takes the checkout, the second competes for it.
        var (holder, other) = (Guid.NewGuid(), Guid.NewGuid());
        var first = await (await director.PostAsJsonAsync($"/api/v1/engineers/{engineer.EngineerId}/checkout", new CheckoutEngineerRequest(holder, "WS-A")))
            .Content.ReadFromJsonAsync<EngineerCheckoutDecision>();
        // While the first hammer holds the engineer, a checkout from another hammer must answer
        // 409.
        var second = await director.PostAsJsonAsync($"/api/v1/engineers/{engineer.EngineerId}/checkout", new CheckoutEngineerRequest(other, "WS-B"));
        Assert.Equal(HttpStatusCode.Conflict, second.StatusCode);

        var renew = $"/api/v1/engineers/{engineer.EngineerId}/checkouts/{first!.Checkout!.CheckoutId}/renew";
        // Renewal is tied to the holder: another hammer renewing the same checkout id gets 409,
        // while the holder gets 200.
        Assert.Equal(HttpStatusCode.Conflict, (await director.PostAsJsonAsync(renew, new CheckoutEngineerRequest(other, "WS-B"))).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await director.PostAsJsonAsync(renew, new CheckoutEngineerRequest(holder, "WS-A"))).StatusCode);
    }

    [Fact]
    public async Task CompletingASessionClosesItAndAppendsItsBillingRecord()
    {
        var director = await anvil.DirectorAsync();
        var engineer = await AnvilFactory.OnboardAsync(director, "Sage");
        // A project with no customer, billed at a rate of 120 in EUR; the session below bills
        // against it.
        var project = await (await director.PostAsJsonAsync("/api/v1/projects", new CreateProjectRequest(null, "Ledger", "", ProjectBillingModel.HumanAndAiAtInvoice, 120, 0, "EUR", null, null)))
            .Content.ReadFromJsonAsync<EngineeringProject>();
        var checkout = await (await director.PostAsJsonAsync($"/api/v1/engineers/{engineer.EngineerId}/checkout", new CheckoutEngineerRequest(Guid.NewGuid(), "WS-A")))
            .Content.ReadFromJsonAsync<EngineerCheckoutDecision>();
        var session = await (await director.PostAsJsonAsync($"/api/v1/engineers/{engineer.EngineerId}/sessions", new StartEngineeringSessionRequest(checkout!.Checkout!.CheckoutId, project!.ProjectId, true)))
            .Content.ReadFromJsonAsync<EngineeringSessionRecord>();

        var complete = $"/api/v1/sessions/{session!.SessionId}/complete";
        // The expected 182.50 equals 90/60 × 120 = 180 plus the 2.50 amount, in the project's
        // currency.
        var completed = await (await director.PostAsJsonAsync(complete, new CompleteEngineeringSessionRequest(90, 1000, 500, 2.50m, " done ")))
            .Content.ReadFromJsonAsync<CompleteEngineeringSessionResponse>();
        Assert.Equal((182.50m, "EUR"), (completed!.Billing.BillableAmount, completed.Billing.Currency));
        // Contains rather than Single, because the billing list spans every session completed
        // through the shared fixture.
        Assert.Contains((await director.GetFromJsonAsync<List<BillingRecord>>("/api/v1/billing"))!, record => record.SessionId == session.SessionId);
        Assert.Equal(EngineeringSessionStatus.Completed, (await director.GetFromJsonAsync<EngineeringSessionRecord>($"/api/v1/sessions/{session.SessionId}"))!.Status);
        // Completing an already completed session must answer 409.
        Assert.Equal(HttpStatusCode.Conflict, (await director.PostAsJsonAsync(complete, new CompleteEngineeringSessionRequest(1, 0, 0, 0, ""))).StatusCode);
    }

    [Fact]
    public async Task SentinelModeChangeIsSavedAndMovesItsEngineer()
    {
        var director = await anvil.DirectorAsync();
        var sentinel = await director.GetFromJsonAsync<SentinelConfiguration>("/api/v1/sentinel");
        // The sentinel's engineer cannot be swapped through this endpoint, so a different engineer
        // id must answer 400.
        var moved = await director.PutAsJsonAsync("/api/v1/sentinel", sentinel! with { EngineerId = Guid.NewGuid() });
        Assert.Equal(HttpStatusCode.BadRequest, moved.StatusCode);

        // Changing only the mode is accepted; the saved configuration names the signed-in director
        // as its updater, and the sentinel's engineer is expected to move to the matching
        // operational state.
        var saved = await (await director.PutAsJsonAsync("/api/v1/sentinel", sentinel with { Mode = SentinelOperatingMode.Active }))
            .Content.ReadFromJsonAsync<SentinelConfiguration>();
        Assert.Equal((SentinelOperatingMode.Active, "Dana Director"), (saved!.Mode, saved.UpdatedBy));
        var engineer = await director.GetFromJsonAsync<EngineerProfile>($"/api/v1/engineers/{sentinel.EngineerId}");
        Assert.Equal(EngineerOperationalState.Active, engineer!.OperationalState);
    }

    [Fact]
    public async Task MissionReviewMustNameTheMissionEngineer()
    {
        var director = await anvil.DirectorAsync();
        var engineer = await AnvilFactory.OnboardAsync(director, "Rhea");
        var mission = Mission(engineer.EngineerId, MissionState.InReview);
        await director.PutAsJsonAsync($"/api/v1/missions/{mission.MissionId}", mission);
        var review = new MissionReview(Guid.NewGuid(), Organization, engineer.EngineerId, mission.MissionId, ReviewDisposition.Accepted, "Good work", "Dana", DateTimeOffset.UtcNow);
        var reviews = $"/api/v1/missions/{mission.MissionId}/reviews";
        // A review whose engineer differs from the mission's must answer 400; the matching review
        // answers 202 Accepted and is then the only review listed for this new mission.
        Assert.Equal(HttpStatusCode.BadRequest, (await director.PostAsJsonAsync(reviews, review with { EngineerId = Guid.NewGuid() })).StatusCode);
        Assert.Equal(HttpStatusCode.Accepted, (await director.PostAsJsonAsync(reviews, review)).StatusCode);
        Assert.Equal("Good work", Assert.Single((await director.GetFromJsonAsync<List<MissionReview>>(reviews))!).Feedback);
    }

    [Fact]
    public async Task UploadedAttachmentDownloadsToAnEnrolledSparkOnly()
    {
        var director = await anvil.DirectorAsync();
        var engineer = await AnvilFactory.OnboardAsync(director, "Tess");
        var content = Encoding.UTF8.GetBytes("Invoice rounding rules");
        // The file name is sent with a parent-directory prefix and is expected back as the bare
        // name.
        var saved = await (await director.PostAsJsonAsync($"/api/v1/products/{engineer.EngineerId}/attachments", new UploadEngineeringAttachmentRequest(
            engineer.EngineerId, null, "../rules.txt", "text/plain", EngineeringAttachmentClassification.Internal, false, Convert.ToBase64String(content))))
            .Content.ReadFromJsonAsync<EngineeringAttachmentRecord>();
        Assert.Equal("rules.txt", saved!.FileName);

        var (_, spark) = await anvil.EnrolSparkAsync(director);
        // The spark credential travels in a custom header rather than a bearer token, and a forged
        // value must answer 401.
        var download = new HttpRequestMessage(HttpMethod.Get, $"/api/v1/spark/products/{spark.SparkId}/attachments/{saved.AttachmentId}/content");
        download.Headers.Add("X-Forge-Spark-Credential", "forged");
        Assert.Equal(HttpStatusCode.Unauthorized, (await anvil.CreateClient().SendAsync(download)).StatusCode);
        // A fresh message is built because an HttpRequestMessage cannot be sent twice; it reuses
        // the first message's URI.
        download = new HttpRequestMessage(HttpMethod.Get, download.RequestUri);
        download.Headers.Add("X-Forge-Spark-Credential", spark.Credential);
        var response = await anvil.CreateClient().SendAsync(download);
        // The downloaded bytes must match the upload exactly, and the hash header must equal the
        // SHA-256 recorded when the attachment was saved.
        Assert.Equal(content, await response.Content.ReadAsByteArrayAsync());
        Assert.Equal(saved.Sha256, response.Headers.GetValues("X-Forge-Attachment-Sha256").Single());
    }

    /// <summary>
    /// Builds a mission for the given engineer and state in the test organization, with a new id,
    /// current timestamps and version 1 unless another version is given; tests store it with a PUT
    /// to its own id.
    /// </summary>
    internal static EngineerMission Mission(Guid engineerId, MissionState state, int version = 1) =>
        new(Guid.NewGuid(), Organization, engineerId, "Invoice export", "Export invoices as PDF", state, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, null, version);
}
