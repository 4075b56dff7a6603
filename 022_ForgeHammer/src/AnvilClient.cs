/*
 * Wraps one HTTPS connection to an Anvil server and exposes typed calls for its REST API. Pairing,
 * sign-in or invitation redemption must run first: each calls Open, which replaces the HttpClient,
 * installs the certificate pin and clears any previous token, sign-in request and session, and
 * then stores the token Anvil returns through Accept. Every public call goes through SendAsync,
 * which renews the bearer token shortly before expiry when sign-in credentials are held, attaches
 * the token, writes the body as web-style JSON and turns the HTTP outcome into a value, default or
 * an exception. RequiredAsync turns a missing answer into an exception for calls that must return
 * a record.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Forge.Domain;
using Forge.EngineerRegistry.Abstractions;
using Forge.Messaging.Abstractions;
using Forge.NodeRegistry.Abstractions;
using Forge.Onboarding.Abstractions;
using Forge.Operations.Abstractions;

namespace Forge.Hammer;

/// <summary>
/// Every Hammer call to an Anvil goes through this client. It talks HTTPS to one Anvil whose
/// certificate is pinned by the SHA-256 carried in the pairing token, invitation or stored device
/// credential, and sends the bearer token of the signed-in Hammer user.
/// </summary>
public sealed class AnvilClient : IDisposable
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching. The same options
    /// write request bodies and read responses, so every call uses one naming convention in both
    /// directions.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Replaced on every Open and null until the first one; SendAsync refuses to run while it is
    /// null.
    /// </summary>
    private HttpClient? _http;
    /// <summary>
    /// Holds the last token Anvil issued: its ExpiresAt drives renewal in SendAsync and its Token
    /// becomes the bearer header. It is null before authentication and while a renewal is in
    /// flight.
    /// </summary>
    private TokenResponse? _token;
    /// <summary>
    /// Holds the credentials that are replayed to get a fresh token. Only SignInAsync and
    /// RedeemUserInvitationAsync set it; after PairAsync it stays null, so SendAsync never renews
    /// the pairing token.
    /// </summary>
    private TrustedHammerTokenRequest? _signIn;

    public AnvilClient() { }

    /// <summary>
    /// Set by Accept from each new token and cleared by Open, so it only ever describes the current
    /// connection.
    /// </summary>
    public AnvilSession? Session { get; private set; }

    /// <summary>Pairs this Hammer with the Anvil of a <c>forge-pair:</c> token.</summary>
    public async Task<(AnvilSession Session, HammerDeviceCredential Credential)> PairAsync(
        HammerPairingToken token, Guid hammerId, string clientName, CancellationToken cancellationToken = default)
    {
        // Open has just cleared the token, so the pairing request goes out without a bearer
        // header.
        Open(token.AnvilUrl, token.CertificateSha256);
        var response = await SendAsync<PairHammerResponse>(HttpMethod.Post, "api/v1/auth/pair-hammer",
            new PairHammerRequest(hammerId, token.InvitationCode, clientName, Environment.MachineName), false, cancellationToken)
            ?? throw new InvalidOperationException("Anvil returned no pairing.");
        // Accept needs the HttpClient that Open created. The returned device credential keeps the
        // same pin, so later sign-ins check the same certificate.
        Accept(response.Token);
        return (Session!, new HammerDeviceCredential(response.Hammer.HammerId, response.Credential, token.CertificateSha256));
    }

    /// <summary>Signs in with the stored device credential and the Hammer user's credential.</summary>
    public async Task<AnvilSession> SignInAsync(string anvilUrl, HammerDeviceCredential device, HammerOperatorCredential user, CancellationToken cancellationToken = default)
    {
        // Open must run before _signIn is assigned, because Open resets _signIn to null.
        Open(anvilUrl, device.CertificateSha256);
        _signIn = new TrustedHammerTokenRequest(device.HammerId, device.Credential, user.UserId, user.Credential);
        // The first token is fetched the same way a renewal is, with _signIn as the request body.
        await RenewTokenAsync(cancellationToken);
        return Session!;
    }

    /// <summary>
    /// Redeems a <c>forge-user:</c> invitation. A Hammer already trusted by this Anvil redeems with its
    /// own identity and keeps its credential; otherwise Anvil trusts <paramref name="newHammerId"/> and
    /// returns a new device credential.
    /// </summary>
    public async Task<(AnvilSession Session, HammerDeviceCredential? Replacement, HammerOperatorCredential Operator)> RedeemUserInvitationAsync(
        string anvilUrl, string certificateSha256, HammerDeviceCredential? existing, string invitationCode, Guid newHammerId,
        string clientName, CancellationToken cancellationToken = default)
    {
        Open(anvilUrl, certificateSha256);
        // Without an existing device credential, the request carries newHammerId and an empty
        // credential string.
        var response = await SendAsync<RedeemAnvilUserInvitationResponse>(HttpMethod.Post, "api/v1/auth/redeem-user-invitation",
            new RedeemAnvilUserInvitationRequest(existing?.HammerId ?? newHammerId, existing?.Credential ?? string.Empty,
                invitationCode, clientName, Environment.MachineName), false, cancellationToken)
            ?? throw new InvalidOperationException("Anvil returned no invitation result.");
        // A device credential in the answer is pinned to the certificate hash passed to this call.
        var replacement = response.DeviceCredential is null ? null
            : new HammerDeviceCredential(response.HammerId, response.DeviceCredential, certificateSha256);
        var device = replacement ?? existing!;
        // Later renewals use the surviving device credential together with the user credential
        // Anvil has just issued.
        _signIn = new TrustedHammerTokenRequest(device.HammerId, device.Credential, response.UserId, response.Credential);
        Accept(response.Token);
        return (Session!, replacement, new HammerOperatorCredential(response.UserId, response.DisplayName, response.Email, response.Credential));
    }

    /// <summary>
    /// A GET that Anvil answers with 404 returns default instead of throwing.
    /// </summary>
    public async Task<T?> GetAsync<T>(string relativePath, CancellationToken cancellationToken = default) =>
        await SendAsync<T>(HttpMethod.Get, relativePath, null, false, cancellationToken);

    /// <summary>
    /// An empty success body returns default; a 404 throws here, unlike with GET.
    /// </summary>
    public async Task<TResponse?> PostAsync<TRequest, TResponse>(string relativePath, TRequest body, CancellationToken cancellationToken = default) =>
        await SendAsync<TResponse>(HttpMethod.Post, relativePath, body, false, cancellationToken);

    public async Task<TResponse?> PutAsync<TRequest, TResponse>(string relativePath, TRequest body, CancellationToken cancellationToken = default) =>
        await SendAsync<TResponse>(HttpMethod.Put, relativePath, body, false, cancellationToken);

    /// <summary>
    /// Null when Anvil answers 404 or sends an empty body.
    /// </summary>
    public Task<Organization?> GetOrganizationAsync(CancellationToken cancellationToken = default) => GetAsync<Organization>("api/v1/organization", cancellationToken);

    /// <summary>
    /// The list getters turn a 404 or an empty body into an empty list, so callers never receive
    /// null.
    /// </summary>
    public async Task<IReadOnlyList<EngineerProfile>> GetEngineersAsync(CancellationToken cancellationToken = default) => await GetAsync<List<EngineerProfile>>("api/v1/engineers", cancellationToken) ?? [];

    public async Task<IReadOnlyList<AnvilUserView>> GetAnvilUsersAsync(CancellationToken cancellationToken = default) => await GetAsync<List<AnvilUserView>>("api/v1/users", cancellationToken) ?? [];

    public async Task<IReadOnlyList<CustomerAccount>> GetCustomersAsync(CancellationToken cancellationToken = default) => await GetAsync<List<CustomerAccount>>("api/v1/customers", cancellationToken) ?? [];

    public async Task<IReadOnlyList<EngineeringProject>> GetProjectsAsync(CancellationToken cancellationToken = default) => await GetAsync<List<EngineeringProject>>("api/v1/projects", cancellationToken) ?? [];

    public async Task<IReadOnlyList<EngineeringModule>> GetModulesAsync(CancellationToken cancellationToken = default) => await GetAsync<List<EngineeringModule>>("api/v1/modules", cancellationToken) ?? [];

    public async Task<IReadOnlyList<ModuleReleaseCandidate>> GetModuleReleasesAsync(CancellationToken cancellationToken = default) => await GetAsync<List<ModuleReleaseCandidate>>("api/v1/module-releases", cancellationToken) ?? [];

    public async Task<IReadOnlyList<BillingRecord>> GetBillingAsync(CancellationToken cancellationToken = default) => await GetAsync<List<BillingRecord>>("api/v1/billing", cancellationToken) ?? [];

    public Task<SentinelConfiguration?> GetSentinelAsync(CancellationToken cancellationToken = default) => GetAsync<SentinelConfiguration>("api/v1/sentinel", cancellationToken);

    public async Task<IReadOnlyList<SparkRegistration>> GetSparksAsync(CancellationToken cancellationToken = default) => await GetAsync<List<SparkRegistration>>("api/v1/sparks", cancellationToken) ?? [];

    /// <summary>
    /// As with every RequiredAsync call, an empty body throws with the path in the message, and a
    /// failure status throws with Anvil's own message.
    /// </summary>
    public Task<AnvilUserView> SaveAnvilUserAsync(Guid userId, UpsertAnvilUserRequest request, CancellationToken cancellationToken = default) =>
        RequiredAsync<AnvilUserView>(HttpMethod.Put, $"api/v1/users/{userId:D}", request, cancellationToken);

    public Task<CreateAnvilUserInvitationResponse> CreateUserInvitationAsync(Guid userId, string anvilUrl, CancellationToken cancellationToken = default) =>
        RequiredAsync<CreateAnvilUserInvitationResponse>(HttpMethod.Post, $"api/v1/users/{userId:D}/invitation", new CreateAnvilUserInvitationRequest(anvilUrl), cancellationToken);

    public Task<CustomerAccount> CreateCustomerAsync(CreateCustomerRequest request, CancellationToken cancellationToken = default) =>
        RequiredAsync<CustomerAccount>(HttpMethod.Post, "api/v1/customers", request, cancellationToken);

    public Task<EngineeringProject> CreateProjectAsync(CreateProjectRequest request, CancellationToken cancellationToken = default) =>
        RequiredAsync<EngineeringProject>(HttpMethod.Post, "api/v1/projects", request, cancellationToken);

    public Task<EngineeringModule> CreateModuleAsync(CreateModuleRequest request, CancellationToken cancellationToken = default) =>
        RequiredAsync<EngineeringModule>(HttpMethod.Post, "api/v1/modules", request, cancellationToken);

    /// <summary>
    /// The whole module is sent as the PATCH body and addressed by its own id.
    /// </summary>
    public Task<EngineeringModule> SaveModuleAsync(EngineeringModule module, CancellationToken cancellationToken = default) =>
        RequiredAsync<EngineeringModule>(HttpMethod.Patch, $"api/v1/modules/{module.ModuleId:D}", module, cancellationToken);

    public Task<ModuleKnowledgeEntry> CreateModuleKnowledgeAsync(Guid moduleId, CreateModuleKnowledgeRequest request, CancellationToken cancellationToken = default) =>
        RequiredAsync<ModuleKnowledgeEntry>(HttpMethod.Post, $"api/v1/modules/{moduleId:D}/knowledge", request, cancellationToken);

    /// <summary>
    /// No body is sent; the path alone identifies the module and the engineer.
    /// </summary>
    public Task<ModuleKnowledgeMigration> MigrateEngineerKnowledgeToModuleAsync(Guid moduleId, Guid engineerId, CancellationToken cancellationToken = default) =>
        RequiredAsync<ModuleKnowledgeMigration>(HttpMethod.Post, $"api/v1/modules/{moduleId:D}/knowledge/import-engineer-interview/{engineerId:D}", null, cancellationToken);

    public Task<ModuleReleaseCandidate> CreateModuleReleaseAsync(CreateReleaseCandidateRequest request, CancellationToken cancellationToken = default) =>
        RequiredAsync<ModuleReleaseCandidate>(HttpMethod.Post, "api/v1/module-releases", request, cancellationToken);

    public Task<PlatformCompatibilityReview> ReviewModuleReleaseAsync(Guid releaseCandidateId, CreatePlatformReviewRequest request, CancellationToken cancellationToken = default) =>
        RequiredAsync<PlatformCompatibilityReview>(HttpMethod.Post, $"api/v1/module-releases/{releaseCandidateId:D}/reviews", request, cancellationToken);

    public Task<ModuleReleaseCandidate> ApproveModuleReleaseAsync(Guid releaseCandidateId, CancellationToken cancellationToken = default) =>
        RequiredAsync<ModuleReleaseCandidate>(HttpMethod.Post, $"api/v1/module-releases/{releaseCandidateId:D}/approve", null, cancellationToken);

    public Task<CreateSparkResponse> CreateSparkAsync(string name, string anvilUrl, CancellationToken cancellationToken = default) =>
        RequiredAsync<CreateSparkResponse>(HttpMethod.Post, "api/v1/sparks/create", new CreateSparkRequest(name, anvilUrl), cancellationToken);

    public Task<SparkRegistration> RevokeSparkAsync(Guid sparkId, CancellationToken cancellationToken = default) =>
        RequiredAsync<SparkRegistration>(HttpMethod.Post, $"api/v1/sparks/{sparkId:D}/revoke", null, cancellationToken);

    public Task<SentinelConfiguration> SaveSentinelAsync(SentinelConfiguration configuration, CancellationToken cancellationToken = default) =>
        RequiredAsync<SentinelConfiguration>(HttpMethod.Put, "api/v1/sentinel", configuration, cancellationToken);

    public Task<EngineerOnboardingResult> OnboardEngineerAsync(EngineerOnboardingRequest request, CancellationToken cancellationToken = default) =>
        RequiredAsync<EngineerOnboardingResult>(HttpMethod.Post, "api/v1/engineers/onboarding", request, cancellationToken);

    public async Task<IReadOnlyList<ProjectWorkbookItem>> GetWorkbookAsync(Guid projectId, CancellationToken cancellationToken = default) =>
        await GetAsync<List<ProjectWorkbookItem>>($"api/v1/projects/{projectId:D}/workbook", cancellationToken) ?? [];

    public Task<ProjectWorkbookItem> CreateWorkbookItemAsync(Guid projectId, CreateWorkbookItemRequest request, CancellationToken cancellationToken = default) =>
        RequiredAsync<ProjectWorkbookItem>(HttpMethod.Post, $"api/v1/projects/{projectId:D}/workbook", request, cancellationToken);

    public Task<ProjectWorkbookItem> UpdateWorkbookItemAsync(ProjectWorkbookItem item, CancellationToken cancellationToken = default) =>
        RequiredAsync<ProjectWorkbookItem>(HttpMethod.Patch, $"api/v1/projects/{item.ProjectId:D}/workbook/{item.ItemId:D}", item, cancellationToken);

    /// <summary>
    /// The answer is read as a JsonElement and discarded; only a failure status has an effect,
    /// which is to throw.
    /// </summary>
    public async Task AppendReviewAsync(MissionReview review, CancellationToken cancellationToken = default) =>
        await SendAsync<JsonElement>(HttpMethod.Post, $"api/v1/missions/{review.MissionId:D}/reviews", review, false, cancellationToken);

    public async Task<CheckoutStatus> GetCheckoutStatusAsync(Guid engineerId, CancellationToken cancellationToken = default)
    {
        // This is a GET through RequiredAsync, so a 404 becomes default inside SendAsync and then
        // an exception rather than a null status.
        var availability = await RequiredAsync<EngineerAvailability>(HttpMethod.Get, $"api/v1/engineers/{engineerId:D}/availability", null, cancellationToken);
        return new CheckoutStatus(availability.Availability, availability.Checkout);
    }

    /// <summary>A refused checkout comes back as a decision that is not approved.</summary>
    public async Task<EngineerCheckoutDecision> CheckoutAsync(Guid engineerId, Guid clientId, string clientName, CancellationToken cancellationToken = default) =>
        await SendAsync<EngineerCheckoutDecision>(HttpMethod.Post, $"api/v1/engineers/{engineerId:D}/checkout", new CheckoutRequest(clientId, clientName), true, cancellationToken)
        ?? throw new InvalidOperationException("Anvil returned no checkout decision.");

    /// <summary>A lease Anvil no longer gives to this Hammer comes back as a decision that is not approved.</summary>
    public async Task<EngineerCheckoutDecision> RenewAsync(EngineerCheckout checkout, Guid clientId, string clientName, CancellationToken cancellationToken = default) =>
        await SendAsync<EngineerCheckoutDecision>(HttpMethod.Post, $"api/v1/engineers/{checkout.EngineerId:D}/checkouts/{checkout.CheckoutId:D}/renew", new CheckoutRequest(clientId, clientName), true, cancellationToken)
        ?? throw new InvalidOperationException("Anvil returned no checkout decision.");

    /// <summary>
    /// Unlike checkout and renewal, a 409 here is not treated as an answer and throws.
    /// </summary>
    public async Task CheckInAsync(EngineerCheckout checkout, Guid clientId, string clientName, CancellationToken cancellationToken = default) =>
        await SendAsync<JsonElement>(HttpMethod.Post, $"api/v1/engineers/{checkout.EngineerId:D}/checkouts/{checkout.CheckoutId:D}/check-in", new CheckoutRequest(clientId, clientName), false, cancellationToken);

    /// <summary>Releases a checkout held by another Hammer; its open session ends without billing.</summary>
    public async Task ForceCheckInAsync(EngineerCheckout checkout, CancellationToken cancellationToken = default) =>
        await SendAsync<JsonElement>(HttpMethod.Post, $"api/v1/engineers/{checkout.EngineerId:D}/checkouts/{checkout.CheckoutId:D}/force-check-in", null, false, cancellationToken);

    public Task<EngineeringSessionRecord> StartEngineeringSessionAsync(Guid engineerId, StartEngineeringSessionRequest request, CancellationToken cancellationToken = default) =>
        RequiredAsync<EngineeringSessionRecord>(HttpMethod.Post, $"api/v1/engineers/{engineerId:D}/sessions", request, cancellationToken);

    /// <summary>
    /// The usage figures and notes are passed through unchanged in the request body.
    /// </summary>
    public Task<CompleteEngineeringSessionResponse> CompleteEngineeringSessionAsync(EngineeringSessionRecord session, int humanMinutes, int aiInputTokens, int aiOutputTokens, decimal aiCost, string notes, CancellationToken cancellationToken = default) =>
        RequiredAsync<CompleteEngineeringSessionResponse>(HttpMethod.Post, $"api/v1/sessions/{session.SessionId:D}/complete",
            new CompleteEngineeringSessionRequest(humanMinutes, aiInputTokens, aiOutputTokens, aiCost, notes), cancellationToken);

    public Task<WorkspaceDiscoverySnapshot> VerifyWorkspaceAsync(Guid engineerId, CancellationToken cancellationToken = default) =>
        RequiredAsync<WorkspaceDiscoverySnapshot>(HttpMethod.Post, $"api/v1/engineers/{engineerId:D}/workspace-discovery/verify", null, cancellationToken);

    public Task<EngineeringAttachmentRecord> UploadAttachmentAsync(UploadEngineeringAttachmentRequest request, CancellationToken cancellationToken = default) =>
        RequiredAsync<EngineeringAttachmentRecord>(HttpMethod.Post, $"api/v1/products/{request.EngineerId:D}/attachments", request, cancellationToken);

    public Task<SparkExecutionResult> ExecuteSparkAsync(SparkExecutionRequest request, CancellationToken cancellationToken = default) =>
        RequiredAsync<SparkExecutionResult>(HttpMethod.Post, $"api/v1/spark/sparks/{request.SparkId:D}/execute", request, cancellationToken);

    /// <summary>
    /// Only the Secret field of the answer is returned.
    /// </summary>
    public async Task<string> ResolveSecretAsync(string secretReference, CancellationToken cancellationToken = default) =>
        (await RequiredAsync<SecretResolutionResponse>(HttpMethod.Post, "api/v1/org-secrets/resolve", new SecretResolutionRequest(secretReference), cancellationToken)).Secret;

    /// <summary>
    /// Disposing the HttpClient also disposes the handler from Open, because the client was built
    /// with the single-argument constructor.
    /// </summary>
    public void Dispose() => _http?.Dispose();

    /// <summary>
    /// With a pin, only a certificate with that SHA-256 is accepted, whoever issued it; an Anvil
    /// without a pinned certificate needs one the machine already trusts.
    /// </summary>
    internal static bool MatchesPin(X509Certificate? certificate, SslPolicyErrors errors, string certificateSha256) =>
        string.IsNullOrWhiteSpace(certificateSha256)
            ? errors == SslPolicyErrors.None
            : certificate is not null && string.Equals(
                Convert.ToHexString(SHA256.HashData(certificate.GetRawCertData())),
                certificateSha256.Replace(":", string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);

    private void Open(string anvilUrl, string certificateSha256)
    {
        if (!Uri.TryCreate(anvilUrl.Trim().TrimEnd('/') + "/", UriKind.Absolute, out var baseAddress))
            throw new InvalidOperationException("The Anvil address is not valid.");
        // The previous client, along with its pin, is disposed before it is replaced.
        _http?.Dispose();
        // The callback captures this call's hash, so each connection checks only its own pin
        // through MatchesPin.
        var handler = new SocketsHttpHandler
        {
            SslOptions = { RemoteCertificateValidationCallback = (_, certificate, _, errors) => MatchesPin(certificate, errors, certificateSha256) }
        };
        // The five-minute timeout applies to every request sent through this client.
        _http = new HttpClient(handler) { BaseAddress = baseAddress, Timeout = TimeSpan.FromMinutes(5) };
        // Clearing the token, sign-in and session keeps anything authenticated against an earlier
        // Anvil from being sent to this one.
        _token = null;
        _signIn = null;
        Session = null;
    }

    private void Accept(TokenResponse token)
    {
        _token = token;
        // Needs _http from Open. The session records the base address together with the
        // organization, director, expiry and role carried by the token.
        Session = new AnvilSession(_http!.BaseAddress!, token.OrganizationId, token.DirectorId, token.ExpiresAt, token.Role);
    }

    private async Task RenewTokenAsync(CancellationToken cancellationToken)
    {
        // Clearing the token first means SendAsync sends no stale bearer header. Because SendAsync
        // only renews when a token is present, this also keeps it from starting a second renewal.
        _token = null;
        var token = await SendAsync<TokenResponse>(HttpMethod.Post, "api/v1/auth/hammer-token", _signIn, false, cancellationToken)
            ?? throw new InvalidOperationException("Anvil returned no session token.");
        Accept(token);
    }

    /// <summary>
    /// Turns a default result, from a 404 on GET or an empty body, into an exception that names the
    /// path.
    /// </summary>
    private async Task<T> RequiredAsync<T>(HttpMethod method, string relativePath, object? body, CancellationToken cancellationToken) =>
        await SendAsync<T>(method, relativePath, body, false, cancellationToken)
        ?? throw new InvalidOperationException($"Anvil returned nothing for {relativePath}.");

    /// <summary>
    /// A GET of a missing record gives default; an empty body gives default; every other failure
    /// throws with Anvil's message, except a 409 whose body the caller reads as its answer.
    /// </summary>
    private async Task<T?> SendAsync<T>(HttpMethod method, string relativePath, object? body, bool conflictIsAnswer, CancellationToken cancellationToken)
    {
        var http = _http ?? throw new InvalidOperationException("Hammer is not connected to an Anvil.");
        // The session token is renewed a minute before it expires, whenever stored credentials allow.
        if (_token is not null && _signIn is not null && _token.ExpiresAt <= DateTimeOffset.UtcNow.AddMinutes(1))
            await RenewTokenAsync(cancellationToken);
        // A leading slash is stripped because a root-relative path would drop the path segment of
        // the base address.
        using var request = new HttpRequestMessage(method, relativePath.TrimStart('/'));
        if (_token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token.Token);
        // body.GetType() makes the serializer write the runtime type, so the properties of the
        // actual request record are sent rather than those of object.
        if (body is not null) request.Content = JsonContent.Create(body, body.GetType(), options: Json);
        using var response = await http.SendAsync(request, cancellationToken);
        // Only GET treats 404 as absent, and the body is not read in that case.
        if (method == HttpMethod.Get && response.StatusCode == HttpStatusCode.NotFound) return default;
        var text = await response.Content.ReadAsStringAsync(cancellationToken);
        // A 409 passes only when conflictIsAnswer is set, which CheckoutAsync and RenewAsync do;
        // its body is then read as the refused decision.
        if (!response.IsSuccessStatusCode && !(conflictIsAnswer && response.StatusCode == HttpStatusCode.Conflict))
            throw new InvalidOperationException(ErrorMessage(response.StatusCode, text));
        // Whitespace-only text yields default even on success. Otherwise, JSON that does not fit T
        // makes the serializer throw.
        return string.IsNullOrWhiteSpace(text) ? default : JsonSerializer.Deserialize<T>(text, Json);
    }

    private static string ErrorMessage(HttpStatusCode status, string text)
    {
        try
        {
            // Names are tried in order and the first string value wins: for
            // {"title":"Bad","detail":"Quota"} the message is "Quota".
            using var document = JsonDocument.Parse(text);
            foreach (var name in new[] { "message", "error", "detail", "title" })
                if (document.RootElement.ValueKind == JsonValueKind.Object && document.RootElement.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String)
                    return value.GetString()!;
        }
        catch (JsonException) { }
        // Reached for empty or non-JSON text, a root that is not an object, or an object with none
        // of those string properties. For 503 the message reads "Anvil answered 503
        // ServiceUnavailable."
        return $"Anvil answered {(int)status} {status}.";
    }

    /// <summary>
    /// Reads the answer of the availability endpoint; Checkout is null when the answer carries
    /// none.
    /// </summary>
    private sealed record EngineerAvailability(string Availability, EngineerCheckout? Checkout);
}
