/*
 * Sets up bearer-token authentication and two role policies, then maps the Anvil host's HTTP
 * routes. Anonymous routes for login, Hammer pairing, invitations and Spark enrollment are
 * throttled by the "authentication" rate limiter. The Spark heartbeat and Spark attachment
 * download check the Spark's identity inside the handler. Everything in the "/api/v1" group needs
 * the Director policy, and some routes also need Administrator. Handlers get registries and stores
 * from dependency injection, check route ids against body ids, and turn store results (null,
 * false, enum codes or exceptions) into HTTP status codes, all before the final RunAsync starts
 * the server.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using System.Threading.RateLimiting;
using TelraZo;
using Forge.CustomerPortal.Abstractions;
using Forge.Domain;
using Forge.EngineerRegistry.Abstractions;
using Forge.Messaging.Abstractions;
using Forge.NodeRegistry.Abstractions;
using Forge.NodeRegistry.Sqlite;
using Forge.OrganizationRegistry.Abstractions;
using Forge.Onboarding;
using Forge.Onboarding.Abstractions;
using Forge.Operations.Abstractions;
using Forge.Operations.Sqlite;
using Forge.Registries.Sqlite;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.SignalR;
using Microsoft.IdentityModel.Tokens;
using Serilog;

// Registers InstantJsonConverter so Instant values in minimal-API request and response bodies use
// one shared converter. Handlers that serialize by hand with AnvilJsonSerializationContext do not
// go through these options.
builder.Services.ConfigureHttpJsonOptions(static jsonOptions => jsonOptions.SerializerOptions.Converters.Add(new InstantJsonConverter()));
// "Bearer" is the only scheme added, and both policies name it explicitly. Issuer and audience are
// both checked against the same issuer value, and tokens must be signed by signingKey. Expiry
// allows one minute of skew, so a token expired 30 seconds ago still passes but one expired two
// minutes ago fails.
builder.Services.AddAuthentication("Bearer").AddJwtBearer(jwt =>
{
    // With inbound claim mapping off, claim types stay exactly as written in the token. That is
    // why handlers below read "role" and "username" directly instead of the long ClaimTypes URIs.
    jwt.MapInboundClaims = false;
    jwt.TokenValidationParameters = new TokenValidationParameters
    {
        ValidateIssuer = true,
        ValidIssuer = issuer,
        ValidateAudience = true,
        ValidAudience = issuer,
        ValidateLifetime = true,
        RequireSignedTokens = true,
        ValidateIssuerSigningKey = true,
        IssuerSigningKey = signingKey,
        ClockSkew = TimeSpan.FromMinutes(1)
    };
});
builder.Services.AddAuthorization(authorization =>
{
    // Director needs an authenticated bearer principal with a "role" claim equal to "Director".
    // Administrator adds a second rule: the AdministratorClaimType claim must equal "true". So
    // every Administrator is also a Director, but not the other way round.
    authorization.AddPolicy("Director", policy => policy.RequireAuthenticatedUser().AddAuthenticationSchemes("Bearer").RequireClaim("role", "Director"));
    authorization.AddPolicy("Administrator", policy => policy
        .RequireAuthenticatedUser()
        .AddAuthenticationSchemes("Bearer")
        .RequireClaim("role", "Director")
        .RequireClaim(AnvilUserAccessStore.AdministratorClaimType, "true"));
});
// Runs SentinelMonitoringService for the life of the host, alongside the request pipeline.
builder.Services.AddHostedService<SentinelMonitoringService>();

// Readiness is behind the Director policy, so an unauthenticated probe gets 401 instead of the
// "ready" body. The group route "/api/v1/anvil" returns the same payload.
app.MapGet("/health/ready", static () => Results.Ok(new StatusResponse("ready"))).RequireAuthorization("Director");
// Username and password login. Anonymous callers are allowed, but the "authentication" rate
// limiter throttles repeated attempts.
app.MapPost("/api/v1/auth/token", async (
    TokenRequest request,
    SecurityKey key,
    AnvilIdentityStore identity,
    CancellationToken cancellationToken) =>
{
    // A null from AuthenticateAsync means the credentials were refused. The 400 validation problem
    // uses one generic message, so it does not reveal whether the user was unknown or the password
    // wrong.
    if (await identity.AuthenticateAsync(request.Username, request.Password, cancellationToken) is not { } recognized)
    {
        return Results.BadRequest(new HttpValidationProblemDetails(new Dictionary<string, string[]>
        {
            ["credentials"] = ["Login credentials were not accepted."]
        }));
    }
    // The recognized subject is copied with the resolved SecurityKey attached so IssueToken can
    // sign with it. Record then logs the login as a "human principal" before the token is
    // returned.
    var subject = recognized with { SigningKey = key };
    identity.Record(subject.Username, "human principal", false);
    return Results.Ok(IssueToken(subject));
}).AllowAnonymous().RequireRateLimiting("authentication");
// Pairs a Hammer device by redeeming a code. The resulting rule id, hostname, MAC and IP addresses
// go into an audit entry, and the token reaches the caller only if that entry is accepted.
app.MapPost("/api/v1/auth/hammer-pair", async (
    PairHammerRequest request,
    SecurityKey key,
    HammerTrustStore trust,
    AnvilIdentityStore identity,
    CancellationToken cancellationToken) =>
{
    // A null rule id means the code could not be redeemed. The route returns 403 before any token
    // is minted.
    var ruleId = await trust.RedeemAsync(request.Code, cancellationToken);
    if (ruleId is null)
    {
        return Results.Forbid();
    }
    // A successful pairing issues its token for the fixed TrustedTransplant principal, not for any
    // user named in the request.
    var recognized = AnvilAnvilUserAccess.TrustedTransplant with { SigningKey = key };
    identity.Record(
        recognized.Username,
        AnvilUserAccessStore.ApplicationAccessAction,
        false);
    var issued = IssueToken(recognized);
    // The audit keeps a hash of the token, not the token itself. A token shaped "telrazo.<rest>"
    // is split at its first dot, and <rest> is hashed with SHA-256 into 64 lowercase hex
    // characters. A token whose first segment is not exactly "telrazo" records a null hash.
    var tokenHash = issued.Token.Split('.', 2) is ["telrazo", var sessionBearer]
        ? Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sessionBearer))).ToLowerInvariant()
        : null;
    var accepted = identity.RecordHammerAudit(
        recognized.Username,
        ruleId.Value,
        request.Hostname,
        request.MacAddress,
        request.IpAddresses,
        tokenHash,
        Instant.FromDateTimeOffset(issued.ExpiresAt),
        DateTimeOffset.UtcNow);
    // If the audit store declines the record, the already issued token is dropped and the caller
    // gets 503. A pairing therefore never returns a token without its audit entry.
    if (!accepted)
    {
        return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
    }
    // Serializes through the source-generated context and writes the JSON with an explicit content
    // type, UTF-8 encoding and 200 status, instead of going through Results.Ok.
    return Results.Content(
        JsonSerializer.Serialize(
            new HammerPairResponse(
                issued.Token,
                issued.ExpiresAt,
                recognized.Role,
                recognized.UserId,
                recognized.Username),
            AnvilJsonSerializationContext.Default.HammerPairResponse),
        "application/json",
        Encoding.UTF8,
        StatusCodes.Status200OK);
}).AllowAnonymous().RequireRateLimiting("authentication");
// Password login limited to a trusted network adapter. The adapter check runs before the password
// is verified, so an unknown MAC and adapter index pair is refused without touching the user
// store.
app.MapPost("/api/v1/auth/hammer-token", async (
    TrustedHammerTokenRequest request,
    SecurityKey key,
    HammerTrustStore trust,
    AnvilIdentityStore identity,
    AnvilUserAccessStore users,
    CancellationToken cancellationToken) =>
{
    // All four fields must be non-blank. Whitespace-only values count as missing and produce one
    // combined 400 message.
    if (string.IsNullOrWhiteSpace(request.Username)
        || string.IsNullOrWhiteSpace(request.Password)
        || string.IsNullOrWhiteSpace(request.MacAddress)
        || string.IsNullOrWhiteSpace(request.AdapterIndex))
    {
        return Results.BadRequest(new HttpValidationProblemDetails(new Dictionary<string, string[]>
        {
            ["request"] = ["Username, password, MAC address, and adapter index are required."]
        }));
    }
    if (!await trust.IsTrustedAdapterAsync(request.MacAddress, request.AdapterIndex, cancellationToken))
    {
        return Results.Forbid();
    }
    var recognized = await users.AuthenticateAsync(request.Username, request.Password, cancellationToken);
    // Only an AnvilAnvilUserAccess result counts as success. Null or any other returned type gives
    // 403, not a credentials validation error.
    if (recognized is not AnvilAnvilUserAccess access)
    {
        return Results.Forbid();
    }
    // The token is minted for the access record's Subject with the resolved key attached. The
    // login is recorded the same way as on the plain password route.
    var subject = access.Subject with { SigningKey = key };
    identity.Record(subject.Username, "human principal", false);
    return Results.Ok(IssueToken(subject));
}).AllowAnonymous().RequireRateLimiting("authentication");
// Redeems a user invitation. The code must first pass the Hammer trust check. Only then is the
// invitation redeemed and a token minted for the resulting username.
app.MapPost("/api/v1/auth/user-invite", async (
    RedeemAnvilUserInvitationRequest request,
    SecurityKey key,
    HammerTrustStore trust,
    AnvilUserAccessStore users,
    CancellationToken cancellationToken) =>
{
    if (!await trust.IsTrustedCodeAsync(request.Code, cancellationToken))
    {
        return Results.Forbid();
    }
    // Redemption and minting are chained, and a null from either gives the same 400, so the caller
    // cannot tell which step refused. MintAsync runs only after RedeemAsync has returned an access
    // record.
    if (await users.RedeemAsync(request, cancellationToken) is not { } access
        || await users.MintAsync(access.Username, key, cancellationToken) is not { } token)
    {
        return Results.BadRequest(new HttpValidationProblemDetails(new Dictionary<string, string[]>
        {
            ["invitation"] = ["The invitation was not accepted."]
        }));
    }
    return Results.Content(
        JsonSerializer.Serialize(
            new AccessInvitationRedemptionResponse(token.Token, token.ExpiresAt, access.Role, access.UserId, access.Username),
            AnvilJsonSerializationContext.Default.AccessInvitationRedemptionResponse),
        "application/json",
        Encoding.UTF8,
        StatusCodes.Status200OK);
}).AllowAnonymous().RequireRateLimiting("authentication");
// Spark enrollment trades the request's enrollment data for a Spark record, a Spark token,
// certificate material, trusted authorities, a fingerprint and the current policy package.
app.MapPost("/api/v1/sparks/enroll", async (EnrollSparkRequest request, HttpContext context, ISparkRegistry registry, CancellationToken cancellationToken) =>
    {
        var enrolled = await registry.EnrollAsync(request.Enrollment, cancellationToken);
        // A null enrollment covers every refusal of the invitation (missing, invalid, revoked,
        // expired or already used) under one 400 message.
        if (enrolled is null)
        {
            return Results.BadRequest(new HttpValidationProblemDetails(new Dictionary<string, string[]>
            {
                ["invitationCode"] = ["The Spark invitation is missing, invalid, revoked, expired, or already used."]
            }));
        }
        var spark = enrolled.Spark with { Hostname = context.Connection.RemoteIpAddress?.ToString() ?? enrolled.Spark.Hostname };
        // The Spark token is signed with the signingKey variable and the options object directly,
        // not the SecurityKey resolved from services as on the user routes.
        var token = IssueSparkToken(spark, options, signingKey);
        return Results.Ok(new SparkEnrollmentResponse(
            spark,
            token.Token,
            token.ExpiresAt,
            AnvilProtocolVersion.Current,
            enrolled.Certificate,
            enrolled.TrustedAuthorities,
            enrolled.Fingerprint,
            AnvilSparkPolicy.Package));
    }).AllowAnonymous().RequireRateLimiting("authentication");
// Spark heartbeat. The route is anonymous for the bearer scheme. The handler does its own check:
// it derives a fingerprint from the Authorization header, and the registry matches it against the
// Spark id.
app.MapPost("/api/v1/sparks/{sparkId:guid}/heartbeat", async (Guid sparkId, HttpRequest request, ISparkRegistry registry, CancellationToken cancellationToken) =>
{
    // An empty header, an unparsable header, or a header with no parameter part each return 401
    // before the body is read. For "Bearer abc", the parameter is "abc", and that is what
    // CertificateFingerprint receives.
    if (string.IsNullOrWhiteSpace(request.Headers.Authorization.ToString()))
    {
        return Results.Unauthorized();
    }
    if (!AuthenticationHeaderValue.TryParse(request.Headers.Authorization.ToString(), out var authorization))
    {
        return Results.Unauthorized();
    }
    var fingerprint = authorization.Parameter is null ? null : CertificateFingerprint(authorization.Parameter);
    if (fingerprint is null)
    {
        return Results.Unauthorized();
    }
    // Reads the body with source-generated type info. A JSON null body becomes null and is
    // rejected by the next check.
    var body = await request.ReadFromJsonAsync(AnvilJsonSerializationContext.Default.SparkHeartbeatRequest, cancellationToken);
    // Latitude must be in -90..90 and longitude in -180..180. The two must be both present or both
    // absent, and any reported source address must parse as an IP. For example, latitude 45 with
    // no longitude is rejected, and so is latitude 95 with longitude 10.
    if (body is null || body.Latitude is < -90 or > 90 || body.Longitude is < -180 or > 180 ||
        ((body.Latitude is null) != (body.Longitude is null)) ||
        body.AddressSourceAddress is not null && !IPAddress.TryParse(body.AddressSourceAddress, out _))
    {
        return Results.BadRequest(new HttpValidationProblemDetails(new Dictionary<string, string[]>
        {
            ["heartbeat"] = ["The Spark heartbeat fields are invalid."]
        }));
    }
    // The registry decides whether the fingerprint belongs to this Spark. A null result means no
    // match and gives 401; a non-null result gives 204 with no body.
    var accepted = await registry.AcceptHeartbeatAsync(
        sparkId,
        fingerprint,
        body.Version,
        body.OperatingSystem,
        new SparkObservedAddress(body.AddressSourceAddress, body.Latitude, body.Longitude),
        cancellationToken);
    return accepted is null ? Results.Unauthorized() : Results.NoContent();
}).AllowAnonymous();
// Every route mapped on api gets the "/api/v1" prefix and the Director policy. Routes that add
// RequireAuthorization("Administrator") must satisfy both policies.
var api = app.MapGroup("/api/v1").RequireAuthorization("Director");
// MapAuthorityReviews adds its routes to the same Director-guarded group, using the shared
// options.
AuthorityReviewEndpoints.MapAuthorityReviews(api, options);
// Uploads an engineering attachment sent as base64 inside JSON. The engineer-mutation check runs
// first, so an unauthorized caller is refused before any decoding.
api.MapPost("/attachments", async (
    UploadEngineeringAttachmentRequest request,
    ClaimsPrincipal principal,
    AnvilAttachmentStore attachments,
    IEngineerRegistry engineers,
    AnvilUserAccessStore users,
    CancellationToken cancellationToken) =>
{
    // AuthorizeEngineerMutationAsync returns either a ready-made denial result or null. A non-null
    // result is returned unchanged.
    if (await AuthorizeEngineerMutationAsync(principal, request.EngineerId, engineers, users, cancellationToken) is { } denial)
    {
        return denial;
    }
    byte[] bytes;
    try
    {
        // Convert.FromBase64String throws FormatException on malformed input. The catch turns that
        // into a 400 instead of a server error.
        bytes = Convert.FromBase64String(request.ContentBase64);
    }
    catch (FormatException)
    {
        return Results.BadRequest(new HttpValidationProblemDetails(new Dictionary<string, string[]>
        {
            ["attachment"] = ["The attachment contains invalid encoded content."]
        }));
    }
    await using var content = new MemoryStream(bytes, false);
    // The lowercase hex hash of the decoded bytes goes into DetermineMimeType together with the
    // filename. The same bytes back the read-only stream later passed to CreateAsync.
    var sha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    var mimeType = AttachmentPolicy.DetermineMimeType(request.Filename, sha256);
    // A blank ClientUploadAttemptId is rejected together with a disallowed type, under the same
    // "type is not permitted" message.
    if (string.IsNullOrWhiteSpace(request.ClientUploadAttemptId)
        || AttachmentPolicy.ValidateUpload(request.Filename, mimeType) != AttachmentRejectionReason.None)
    {
        return Results.BadRequest(new HttpValidationProblemDetails(new Dictionary<string, string[]>
        {
            ["attachment"] = ["The attachment type is not permitted."]
        }));
    }
    var attachment = await attachments.CreateAsync(request, content, cancellationToken);
    return Results.Ok(attachment);
});
// Attachment download for Sparks, mapped on app rather than the Director group. The caller must
// authorize as a Spark allowed to send messages, and the requestingSparkId query value must equal
// that Spark's id, or the result is 401.
app.MapGet("/api/v1/spark-attachments/{attachmentId:guid}/content", async (
    Guid attachmentId,
    Guid requestingSparkId,
    HttpContext context,
    ISparkRegistry registry,
    AnvilAttachmentStore attachments,
    CancellationToken cancellationToken) =>
{
    if (await AuthorizationValidation.AuthorizeAsync(context, AnvilTransportAction.SendMessages, registry, cancellationToken) is not {} spark || spark.SparkId != requestingSparkId)
    {
        return Results.Unauthorized();
    }
    // ResolveForSparkAsync receives the Spark id so the store can limit which attachments this
    // Spark may reach. A null result ends in 404.
    var attachment = await attachments.ResolveForSparkAsync(attachmentId, requestingSparkId, cancellationToken);
    // The stored content is copied into memory inside the TryRead callback. bounded stays null if
    // the callback never runs.
    byte[]? bounded = null;
    // Any of these gives 404: no attachment, TryRead returning false, no bytes captured, or fewer
    // bytes read than the recorded Size. For a record with Size 2048 whose stored file yields 1000
    // bytes, the download is refused rather than served truncated.
    if (attachment is null
        || !attachments.TryRead(attachment.ContentPath, stream =>
        {
            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            bounded = buffer.ToArray();
        })
        || bounded is null
        || attachment.Attachment.Size > bounded.Length)
    {
        return Results.NotFound();
    }
    // Serves the buffered bytes read-only with the stored MIME type and file name. Range
    // processing is off, so partial-content requests get the whole body.
    return Results.File(new MemoryStream(bounded, writable: false), attachment.Attachment.MimeType, attachment.Attachment.FileName, enableRangeProcessing: false);
});
// Returns the license manager's current status as is; no request data is involved.
api.MapGet("/license/status", static async (AnvilLicenseManager manager, CancellationToken cancellationToken) => Results.Ok(
    await manager.GetStatusAsync(cancellationToken)));
// A null UnavailableReason means success. Otherwise, a reason containing the exact phrase
// "recovery is already required" becomes a 409 with no body, and any other reason becomes a 400
// under "coupon".
api.MapPost("/license/redeem-coupon", static async (
    RedeemLocalCouponRequest request,
    AnvilLicenseManager manager,
    CancellationToken cancellationToken) => await manager.RedeemLocalCouponAsync(request, cancellationToken) switch
    {
        var result when result.UnavailableReason is null => Results.Ok(result),
        var result => result.UnavailableReason.Contains("recovery is already required", StringComparison.Ordinal)
            ? Results.StatusCode(StatusCodes.Status409Conflict)
            : Results.BadRequest(new HttpValidationProblemDetails(new Dictionary<string, string[]>
            {
                ["coupon"] = [result.UnavailableReason]
            }))
    });
// Creates a license checkout session, but only after the caller's account has been verified with
// the license manager.
api.MapPost("/license/create-checkout-session", static async (
    CreateLocalCheckoutRequest request,
    ClaimsPrincipal principal,
    AnvilLicenseManager manager,
    CancellationToken cancellationToken) =>
{
    AnvilLicenseAccountAccess access;
    // Account verification stops at whichever comes first, the client's cancellation or a
    // five-second timeout. The checkout call after it uses only the request token.
    using (var cancellation = CancellationTokenSource.CreateLinkedTokenSource(
               cancellationToken,
               new CancellationTokenSource(TimeSpan.FromSeconds(5)).Token))
    {
        access = await manager.VerifyAccountAccessAsync(principal, principal.FindFirstValue("username"), cancellation.Token);
    }
    // Allowed runs the checkout: a non-null string result is returned as a 400 message under
    // "license", and null becomes 503. CentralBackupUnavailable is 503, and every other status is
    // 403.
    return access.Status switch
    {
        AnvilLicenseAccountAuthorizationStatus.Allowed =>
        await manager.CreateLocalCheckoutSessionAsync(request, cancellationToken) is { } result
            ? Results.BadRequest(new HttpValidationProblemDetails(new Dictionary<string, string[]>
            {
                ["license"] = [result]
            }))
            : Results.StatusCode(StatusCodes.Status503ServiceUnavailable),
        AnvilLicenseAccountAuthorizationStatus.CentralBackupUnavailable => Results.StatusCode(StatusCodes.Status503ServiceUnavailable),
        _ => Results.Forbid()
    };
});
// Asks the manager to start local license recovery and returns the status it reports, with no
// request body.
api.MapPost("/license/request-recovery", static async (
    AnvilLicenseManager manager,
    CancellationToken cancellationToken) =>
{
    var status = await manager.RequestLocalLicenseRecoveryAsync(cancellationToken);
    return Results.Ok(status);
});
// Uses the same success test as coupon redemption. Null UnavailableReason returns the result; any
// reason is a 400 under "license", and there is no 409 case here.
api.MapPost("/license/complete-recovery", static async (
    CompleteLocalLicenseRecoveryRequest request,
    AnvilLicenseManager manager,
    CancellationToken cancellationToken) => await manager.CompleteLocalLicenseRecoveryAsync(request, cancellationToken) switch
    {
        var result when result.UnavailableReason is null => Results.Ok(result),
        var result => Results.BadRequest(new HttpValidationProblemDetails(new Dictionary<string, string[]>
        {
            ["license"] = [result.UnavailableReason]
        }))
    });
api.MapGet("/anvil", static () => Results.Ok(new StatusResponse("ready")));
// The caller's "username" claim is passed as the invitation's creator, or "unknown-director" when
// the claim is missing. The response carries the invitation and its code.
api.MapPost("/sparks/invitations", async (CreateSparkInvitationRequest request, ClaimsPrincipal principal, ISparkRegistry registry, CancellationToken cancellationToken) =>
    await registry.CreateInvitationAsync(principal.FindFirstValue("username") ?? "unknown-director", request.ExpiresAt, cancellationToken) is var created
        ? Results.Ok(new SparkInvitationResponse(created.Invitation, created.Code))
        : Results.NotFound());
api.MapGet("/sparks", static async (ISparkRegistry registry, CancellationToken cancellationToken) => Results.Ok(await registry.GetAllAsync(cancellationToken)));
// Creates a Spark directly for the Director. The username falls back as for invitations, and a
// null from the registry is reported as a missing local-or-remote installation choice.
api.MapPost("/sparks", async (CreateSparkRequest request, ClaimsPrincipal principal, ISparkRegistry registry, CancellationToken cancellationToken) =>
    await registry.CreateDirectSparkAsync(
        principal.FindFirstValue("username") ?? "unknown-director",
        request.Hostname,
        request.InstallationMode,
        request.PairingApproval,
        request.EstimatedLatitude,
        request.EstimatedLongitude,
        cancellationToken) is { } direct
        ? Results.Ok(direct)
        : Results.BadRequest(new HttpValidationProblemDetails(new Dictionary<string, string[]>
        {
            ["sparkProposal"] = ["Choose a local or remote installation before approving the Spark."]
        })));
api.MapPost("/sparks/{sparkId:guid}/approve", async (Guid sparkId, ISparkRegistry registry, CancellationToken cancellationToken) =>
    await registry.ApproveAsync(sparkId, cancellationToken) is { } approved ? Results.Ok(approved) : Results.NotFound());
// The broker revokes the Spark's execution first, then the registry record is revoked. The broker
// call runs even when the registry then reports the Spark unknown and the route returns 404.
api.MapPost("/sparks/{sparkId:guid}/revoke", async (Guid sparkId, ClaimsPrincipal principal, ISparkRegistry registry, SparkExecutionBroker broker, CancellationToken cancellationToken) =>
{
    await broker.RevokeAsync(sparkId, principal.FindFirstValue("username") ?? "unknown-director", "Spark removed by Director.", cancellationToken);
    return await registry.RevokeAsync(sparkId, principal.FindFirstValue("username") ?? "unknown-director", cancellationToken) ? Results.NoContent() : Results.NotFound();
});
// Expired invitations are marked before listing, so the returned views show current invitation
// state. Each record is projected through AnvilUserView.From.
api.MapGet("/admin/users", async (AnvilUserAccessStore users, CancellationToken cancellationToken) =>
{
    await users.MarkExpiredInvitationsAsync(cancellationToken);
    return Results.Ok((await users.ListAsync(cancellationToken)).Select(AnvilUserView.From).ToArray());
}).RequireAuthorization("Administrator");
// The route id replaces any UserId in the body, so a body naming another user still updates the
// route's user. A null upsert gives 404.
api.MapPut("/admin/users/{userId:guid}", async (
    Guid userId,
    UpsertAnvilUserRequest request,
    AnvilUserAccessStore users,
    CancellationToken cancellationToken) => await users.UpsertAsync(request with { UserId = userId }, cancellationToken) is { } user
        ? Results.Ok(AnvilUserView.From(user))
        : Results.NotFound()).RequireAuthorization("Administrator");
// Creates an invitation for an existing user. A null from the store, such as for an unknown user
// id, gives 404.
api.MapPost("/admin/users/{userId:guid}/invitation", async (
    Guid userId,
    CreateAnvilUserInvitationRequest request,
    AnvilUserAccessStore users,
    CancellationToken cancellationToken) => await users.CreateInvitationAsync(userId, request, cancellationToken) is { } invitation
        ? Results.Ok(invitation)
        : Results.NotFound()).RequireAuthorization("Administrator");
// Passes the already signed request to the broker for the Spark named in the route and returns the
// broker's result.
api.MapPost("/sparks/{sparkId:guid}/execute", async (Guid sparkId, SparkExecutionRequest request, SparkExecutionBroker broker, CancellationToken cancellationToken) =>
    await broker.DispatchAsync(sparkId, request.SignedRequest, cancellationToken) is var result
        ? Results.Ok(result)
        : Results.StatusCode(StatusCodes.Status503ServiceUnavailable));
// Lists artifacts for an engineer, optionally filtered by agreement, with limit passed through
// unclamped. An unknown engineer gives 404 before the manifest store is queried.
api.MapGet("/engineers/{engineerId:guid}/artifacts", async (
    Guid engineerId,
    Guid? agreementId,
    int? limit,
    IEngineerRegistry registry,
    AnvilArtifactManifestStore artifacts,
    CancellationToken cancellationToken) =>
{
    if (await registry.GetAsync(engineerId, cancellationToken) is null)
    {
        return Results.NotFound();
    }
    return Results.Ok(await artifacts.ListForEngineerAsync(engineerId, agreementId, limit, cancellationToken));
});
api.MapGet("/organization", async (IOrganizationRegistry registry, CancellationToken cancellationToken) => Results.Ok(await registry.GetAsync(cancellationToken)));
// Updates the organization only if it still Describes the configured owner. Each registry
// exception maps to its own status: not found 404, identity mismatch 400, conflict 409,
// unavailable 503.
api.MapPut("/organization", async (Organization organization, IOrganizationRegistry registry, CancellationToken cancellationToken) =>
{
    if (!organization.Describes(AnvilOptions.Owner))
    {
        return Results.BadRequest(new HttpValidationProblemDetails(new Dictionary<string, string[]>
        {
            ["organization"] = ["Organization changes must remain within this Anvil's shared installation boundary."]
        }));
    }
    try
    {
        await registry.UpdateAsync(organization, cancellationToken);
        return Results.Ok(organization);
    }
    catch (OrganizationRegistryEntityNotFoundException)
    {
        return Results.NotFound();
    }
    catch (OrganizationIdentityMismatchException exception)
    {
        return Results.BadRequest(new HttpValidationProblemDetails(new Dictionary<string, string[]> { ["organization"] = [exception.Message] }));
    }
    catch (OrganizationRegistryConflictException exception)
    {
        return Results.Conflict(new HttpValidationProblemDetails(new Dictionary<string, string[]> { ["organization"] = [exception.Message] }));
    }
    catch (OrganizationRegistryUnavailableException exception)
    {
        return Results.Problem(exception.Message, statusCode: StatusCodes.Status503ServiceUnavailable);
    }
});
api.MapGet("/organization/configuration", async (
    IOrganizationConfigurationProvider provider,
    CancellationToken cancellationToken) => Results.Ok(await provider.GetAsync(cancellationToken)));
// The stored configuration is stamped with CurrentSchemaVersion, whatever version the client sent.
// ArgumentException from the provider becomes a 400 with its message; NotSupportedException
// becomes a 500 with a fixed message.
api.MapPut("/organization/configuration", async (
    OrganizationConfiguration configuration,
    IOrganizationConfigurationProvider provider,
    CancellationToken cancellationToken) =>
{
    try
    {
        await provider.UpdateAsync(configuration with { SchemaVersion = OrganizationConfiguration.CurrentSchemaVersion }, cancellationToken);
        return Results.Ok(configuration);
    }
    catch (ArgumentException exception)
    {
        return Results.BadRequest(new HttpValidationProblemDetails(new Dictionary<string, string[]> { ["configuration"] = [exception.Message] }));
    }
    catch (NotSupportedException)
    {
        return Results.Problem("Provisioning configuration schema is inconsistent.", statusCode: StatusCodes.Status500InternalServerError);
    }
});
// Parses the reference and accepts only the Vault locator; an unparsable string or any other
// locator is a 400. A valid Vault reference with no stored value gives 404.
api.MapPost("/organization/secret-resolution", async (SecretResolutionRequest request, CertificateSecretVault vault, CancellationToken cancellationToken) =>
{
    if (!SecretReference.TryParse(request.SecretReference, out var reference) || reference.Locator != SecretLocator.Vault)
    {
        return Results.BadRequest(new HttpValidationProblemDetails(new Dictionary<string, string[]>
        {
            ["secretReference"] = ["Only a Vault secret reference may be resolved by the Anvil."]
        }));
    }
    return await vault.ResolveAsync(reference.VaultName, reference.Key, cancellationToken) is { } retrieved
        ? Results.Ok(retrieved)
        : Results.NotFound();
});
api.MapGet("/customers", async (IPlatformOperationsStore store, CancellationToken cancellationToken) => Results.Ok(await store.GetCustomersAsync(cancellationToken)));
// The upsert returns null when the customer is incomplete or outside the installation boundary. On
// success the submitted customer is echoed back, not a stored copy.
api.MapPost("/customers", async (CreateCustomerRequest request, IPlatformOperationsStore store, CancellationToken cancellationToken) =>
    await store.UpsertCustomerAsync(request.Customer, cancellationToken) is { }
        ? Results.Ok(request.Customer)
        : Results.BadRequest(new HttpValidationProblemDetails(new Dictionary<string, string[]>
        {
            ["customer"] = ["Customer data must be complete and remain within this Anvil's installation boundary."]
        })));
api.MapPut("/customers/{customerId:guid}", async (
    Guid customerId,
    CustomerAccount customer,
    IPlatformOperationsStore store,
    CancellationToken cancellationToken) =>
{
    // The route id and body id must match before anything is written. The upsert then behaves as
    // on the create route.
    if (customer.Id != customerId)
    {
        return Results.BadRequest(new HttpValidationProblemDetails(new Dictionary<string, string[]>
        {
            ["customer"] = ["The customer route must match the submitted customer identifier."]
        }));
    }
    return await store.UpsertCustomerAsync(customer, cancellationToken) is { }
        ? Results.Ok(customer)
        : Results.BadRequest(new HttpValidationProblemDetails(new Dictionary<string, string[]>
        {
            ["customer"] = ["Customer data must be complete and remain within this Anvil's installation boundary."]
        }));
});
api.MapGet("/projects", async (IPlatformOperationsStore store, CancellationToken cancellationToken) => Results.Ok(await store.GetProjectsAsync(cancellationToken)));
// Same shape as customer creation. A null upsert means the project does not point to an existing
// customer in this boundary.
api.MapPost("/projects", async (CreateProjectRequest request, IPlatformOperationsStore store, CancellationToken cancellationToken) =>
    await store.UpsertProjectAsync(request.Project, cancellationToken) is { }
        ? Results.Ok(request.Project)
        : Results.BadRequest(new HttpValidationProblemDetails(new Dictionary<string, string[]>
        {
            ["project"] = ["Projects must name or identify an existing customer in this Anvil's installation boundary."]
        })));
api.MapPut("/projects/{projectId:guid}", async (
    Guid projectId,
    EngineeringProject project,
    IPlatformOperationsStore store,
    CancellationToken cancellationToken) =>
{
    if (project.Id != projectId)
    {
        return Results.BadRequest(new HttpValidationProblemDetails(new Dictionary<string, string[]>
        {
            ["project"] = ["The project route must match the submitted project identifier."]
        }));
    }
    return await store.UpsertProjectAsync(project, cancellationToken) is { }
        ? Results.Ok(project)
        : Results.BadRequest(new HttpValidationProblemDetails(new Dictionary<string, string[]>
        {
            ["project"] = ["Projects must name or identify an existing customer in this Anvil's installation boundary."]
        }));
});
// Reading a workbook needs the project to exist. Otherwise the route returns 404 without querying
// the workbook store.
api.MapGet("/projects/{projectId:guid}/workbook", async (
    Guid projectId,
    IPlatformOperationsStore store,
    IProjectWorkbookStore workbook,
    CancellationToken cancellationToken) => await store.GetProjectAsync(projectId, cancellationToken) is null
        ? Results.NotFound()
        : Results.Ok(await workbook.GetProjectWorkbookAsync(projectId, cancellationToken)));
// Adds a workbook entry to a project. Checks run in order: the project exists, an optional session
// belongs to it, an optional client request id normalizes, and an optional attachment belongs to
// the project and is turned into text. The text is then redacted and the command stored.
api.MapPost("/projects/{projectId:guid}/workbook", async (
    Guid projectId,
    CreateWorkbookItemRequest request,
    ClaimsPrincipal principal,
    IPlatformOperationsStore store,
    IProjectWorkbookStore workbook,
    CancellationToken cancellationToken) =>
{
    if (await store.GetProjectAsync(projectId, cancellationToken) is not { } project)
    {
        return Results.NotFound();
    }
    // A supplied session id must resolve to a session whose EngineeringProjectId is this project.
    // With no session id the check is skipped.
    if (request.SessionId is { } sessionId)
    {
        var session = await store.GetSessionAsync(sessionId, cancellationToken);
        if (session is null || session.EngineeringProjectId != projectId)
        {
            return Results.BadRequest(new HttpValidationProblemDetails(new Dictionary<string, string[]>
            {
                ["session"] = ["The linked engineering session does not belong to the Project."]
            }));
        }
    }
    // A null input stays null and is accepted. A supplied value that normalizes to null is
    // rejected, so a given id is never silently turned into "no id".
    var clientRequestId = ProjectWorkbookRequestIdempotency.NormalizedClientRequestId(request.ClientRequestId);
    if (request.ClientRequestId is not null && clientRequestId is null)
    {
        return Results.BadRequest(new HttpValidationProblemDetails(new Dictionary<string, string[]>
        {
            ["clientRequestId"] = ["A supplied Project submission key must be a bounded UUID or non-empty string."]
        }));
    }
    var attachmentText = request.AttachmentText;
    var attachmentMimeType = request.AttachmentMimeType;
    if (request.AttachmentId is { } attachmentId)
    {
        // A store instance is built here over options.DataDirectory instead of being injected like
        // the other stores.
        var attachments = new AnvilAttachmentStore(options.DataDirectory);
        var attachment = await attachments.ResolveForProjectAsync(attachmentId, cancellationToken);
        // The attachment must be linked to this exact project. Attachments of other projects, or
        // unlinked ones, are refused.
        if (attachment is null || attachment.Attachment.LinkedProjectId != projectId)
        {
            return Results.BadRequest(new HttpValidationProblemDetails(new Dictionary<string, string[]>
            {
                ["attachment"] = ["The attachment does not belong to the Project."]
            }));
        }
        // JSON attachments are recorded on the entry as "text/plain". Other types keep their
        // stored MIME type.
        var contentType = attachment.Attachment.MimeType;
        if (string.Equals(contentType, "application/json", StringComparison.OrdinalIgnoreCase))
        {
            contentType = "text/plain";
        }
        // ReadUtf8 is the TryRead callback. When TryReadModelJson succeeds, the text is the raw
        // JSON of the parsed value if there is one, otherwise the rest of the stream read as
        // UTF-8; it is then trimmed and redacted. When TryReadModelJson fails, the text is null.
        // The check uses the stored MIME type, not the "text/plain" substitute.
        void ReadUtf8(Stream stream) => attachmentText = AttachmentPolicy.TryReadModelJson(attachment.Attachment.MimeType, stream, out var structured)
            ? AttachmentPolicy.RedactForAudit((structured.HasValue ? structured.Value.GetRawText() : new StreamReader(stream, Encoding.UTF8, false).ReadToEnd()).Trim())
            : null;
        // Images are not read into text. The entry text gives the lowercase SHA-256 and says
        // whether the image was treated as multimodal, and the original image MIME type is kept.
        if (contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
        {
            contentType = attachment.Attachment.MimeType;
            attachmentText = string.Equals(attachment.Attachment.ModelTreatment, AttachmentModelTreatment.MultimodalImage, StringComparison.Ordinal)
                ? $"Reviewed image attachment (sha256 {attachment.Attachment.Sha256.ToLowerInvariant()})."
                : $"Image attachment (sha256 {attachment.Attachment.Sha256.ToLowerInvariant()}).";
        }
        else if (!attachments.TryRead(attachment.ContentPath, ReadUtf8))
        {
            // A failed read clears the attachment text so the fallback below applies.
            attachmentText = null;
        }
        attachmentMimeType = contentType;
    }
    // Text comes from the request first, then from the attachment, then from a generic line naming
    // the request's Kind.
    var entryText = request.Text ?? attachmentText ?? $"Workbook entry: {request.Kind}.";
    // Redaction runs on every entry text here, so attachment text already redacted in ReadUtf8 is
    // redacted a second time.
    var audited = AttachmentPolicy.RedactForAudit(entryText);
    // Attribution is resolved from the caller plus the project's classification and customer, with
    // the owner customer id passed as the reserved one.
    var resolvedAttribution = IdentityAttribution.Resolve(
        principal,
        project.Classification,
        project.CustomerId,
        reservedCustomerId: AttachmentPolicy.AnvilOwnerCustomerId);
    // Each request gets a new item id. The module id slot is null, and ClientRequestId is the
    // normalized value rather than the raw one.
    var command = new CreateProjectWorkbookItemCommand(
        new ProjectWorkbookItem(
            Guid.NewGuid(),
            projectId,
            null,
            request.Kind,
            request.ProvenanceType,
            audited,
            request.AttachmentId,
            request.AgreementSection,
            request.FeedbackCategory,
            request.AbandonmentReason,
            SnoozeUntil: request.SnoozeUntil,
            AttachmentMimeType: attachmentMimeType,
            Attribution: resolvedAttribution),
        request.PreviousItemId,
        ResolvedItemId: request.ResolvedItemId,
        SessionId: request.SessionId,
        ClientRequestId: clientRequestId);
    // A null from CreateItemAsync covers every store refusal named in the message and gives 400.
    return await workbook.CreateItemAsync(command, cancellationToken) is { } item
        ? Results.Ok(item)
        : Results.BadRequest(new HttpValidationProblemDetails(new Dictionary<string, string[]>
        {
            ["workbook"] = ["The workbook entry, revision, source, receipt, or plan boundary is invalid."]
        }));
});
// Enrolls a project-scoped workbook item as hosted work instead of editing it in place.
api.MapPut("/projects/{projectId:guid}/workbook/{itemId:guid}", async (
    Guid projectId,
    Guid itemId,
    ProjectWorkbookItem item,
    IProjectWorkbookStore workbook,
    CancellationToken cancellationToken) =>
{
    var moduleId = item.ModuleId;
    var sessionId = item.SessionId;
    // The item must match both route ids, have Project hosting and run scopes, have no module id,
    // and carry a session id. Failing any one of these gives 400.
    if (item.Id != itemId || item.HostingScope is not HostingScope.Project || item.RunScope is not RunScope.Project || item.ProjectId != projectId || moduleId is not null || sessionId is null)
    {
        return Results.BadRequest(new HttpValidationProblemDetails(new Dictionary<string, string[]>
        {
            ["workbook"] = ["The Project Workbook item must match the route and remain a Project+Project lineage node."]
        }));
    }
    // HostedWorkEnrollment.From returns null for items that cannot be enrolled this way, and those
    // are refused with 400.
    if (HostedWorkEnrollment.From(item) is not { } identity)
    {
        return Results.BadRequest(new HttpValidationProblemDetails(new Dictionary<string, string[]>
        {
            ["workbook"] = ["Anvil-owned and shared customer Project nodes are governed enrollments; direct Project lineage mutation is forbidden."]
        }));
    }
    // A null receipt means the enrollment was not persisted, which gives 409.
    return await workbook.EnrollAsync(identity, cancellationToken) switch
    {
        { } receipt => Results.Ok(receipt),
        null => Results.Conflict(new HttpValidationProblemDetails(new Dictionary<string, string[]>
        {
            ["workbook"] = ["The hosted-work enrollment could not be persisted."]
        }))
    };
});
// Lists the engineers the caller may see. Administrators see the whole registry; everyone else
// sees only their EngineerIds. An empty set returns an empty array without calling the registry,
// and no access record gives 403.
api.MapGet("/engineers", async (bool? archived, ClaimsPrincipal principal, IEngineerRegistry registry, AnvilUserAccessStore users, CancellationToken cancellationToken) =>
{
    if (await users.GetAsync(principal, cancellationToken) is not { } access)
    {
        return Results.Forbid();
    }
    return Results.Ok(access.IsAdministrator
        ? await registry.ListAsync(archived, cancellationToken)
        : access.EngineerIds.Count == 0
            ? []
            : await registry.ListByIdsAsync(access.EngineerIds, archived, cancellationToken));
});
api.MapGet("/modules", async (IModuleStore store, CancellationToken cancellationToken) =>
    Results.Ok(await store.GetModulesAsync(cancellationToken)));
api.MapGet("/modules/{moduleId:guid}", async (
    Guid moduleId,
    IModuleStore store,
    CancellationToken cancellationToken) => await store.GetModuleAsync(moduleId, cancellationToken) is { } module
        ? Results.Ok(module)
        : Results.NotFound());
// Creates a module after checking that its customer exists, its optional project exists under the
// same customer, and its primary engineer is active.
api.MapPost("/modules", async (
    CreateModuleRequest request,
    IPlatformOperationsStore store,
    IEngineerRegistry registry,
    IModuleStore modules,
    CancellationToken cancellationToken) =>
{
    var customerExists = await store.CustomerExistsAsync(request.Module.CustomerId, cancellationToken);
    // projectExists is true only when a project id is given, the project is found, and its
    // CustomerId equals the module's. A module with no project id still passes, because the next
    // check looks at projectExists only when EngineeringProjectId is set.
    var projectExists = request.Module.EngineeringProjectId is { } projectId && await store.GetProjectAsync(projectId, cancellationToken) is { } project && project.CustomerId == request.Module.CustomerId;
    var engineer = await registry.GetAsync(request.Module.PrimaryEngineerId, cancellationToken);
    if (!customerExists || request.Module.EngineeringProjectId is not null && !projectExists || engineer is not { Status: AssignmentStatus.Active })
    {
        return Results.BadRequest(new HttpValidationProblemDetails(new Dictionary<string, string[]>
        {
            ["module"] = ["Module creation requires an existing Customer, compatible Project, and one active Engineer assignment."]
        }));
    }
    var initialRelease = request.Release;
    var initialMission = request.Mission;
    // Spawn results map as follows: Created gives 200 with the submitted module,
    // ReleaseArtifactRequired 400, EmployeePersistenceRequired 503, and anything else 409.
    return await modules.CreateModuleAsync(request.Module, initialRelease, initialMission, cancellationToken) switch
    {
        ModuleSpawnResult.Created => Results.Ok(request.Module),
        ModuleSpawnResult.ReleaseArtifactRequired => Results.BadRequest(new HttpValidationProblemDetails(new Dictionary<string, string[]>
        {
            ["release"] = ["An initial Release Candidate requires an Anvil-owned build or single-file Hammer artifact."]
        })),
        ModuleSpawnResult.EmployeePersistenceRequired => Results.StatusCode(StatusCodes.Status503ServiceUnavailable),
        _ => Results.Conflict()
    };
});
api.MapPut("/modules/{moduleId:guid}", async (
    Guid moduleId,
    EngineeringModule module,
    IModuleStore store,
    CancellationToken cancellationToken) =>
{
    if (module.Id != moduleId)
    {
        return Results.BadRequest(new HttpValidationProblemDetails(new Dictionary<string, string[]>
        {
            ["module"] = ["The Module route must match the submitted Module identifier."]
        }));
    }
    // Lifecycle correspondence is carried by the Module's canonical record.
    // Prefer its Agreement lifecycle when any legacy compatibility projection disagrees.
    var updated = module with { Status = module.Lifecycle?.ToModuleStatus() ?? module.Status };
    // For example, a module whose Lifecycle converts to a given status is stored with that status
    // even if the body said otherwise, and with no Lifecycle the submitted Status is kept. A null
    // upsert gives 404.
    return await store.UpsertModuleAsync(updated, cancellationToken) is { }
        ? Results.Ok(updated)
        : Results.NotFound();
});
// Knowledge is returned only for an existing module; otherwise 404.
api.MapGet("/modules/{moduleId:guid}/knowledge", async (
    Guid moduleId,
    IModuleStore store,
    CancellationToken cancellationToken) => await store.GetModuleAsync(moduleId, cancellationToken) is { } module
        ? Results.Ok(await store.GetModuleKnowledgeAsync(moduleId, cancellationToken))
        : Results.NotFound());
// The route module id overwrites the body's ModuleId, both in what is stored and in the echoed
// response. DependencyMissing gives 400, and any result other than Applied gives 404.
api.MapPost("/modules/{moduleId:guid}/knowledge", async (
    Guid moduleId,
    CreateModuleKnowledgeRequest request,
    IModuleStore store,
    CancellationToken cancellationToken) => await store.GetModuleAsync(moduleId, cancellationToken) is null
        ? Results.NotFound()
        : (await store.UpsertKnowledgeAsync(request.Knowledge with { ModuleId = moduleId }, cancellationToken)) switch
        {
            ModuleMutationResult.Applied => Results.Ok(request.Knowledge with { ModuleId = moduleId }),
            ModuleMutationResult.DependencyMissing => Results.BadRequest(new HttpValidationProblemDetails(new Dictionary<string, string[]>
            {
                ["knowledge"] = ["Module knowledge must cite existing Agreement, Mission, Gates, receipts, and an existing assessed capacity."]
            })),
            _ => Results.NotFound()
        });
// Moves a module's primary engineer to another active Domain engineer in the same domain.
api.MapPost("/modules/{moduleId:guid}/migrate-engineer/{engineerId:guid}", async (
    Guid moduleId,
    Guid engineerId,
    IModuleStore modules,
    IEngineerRegistry engineers,
    IKnowledgeInterviewStore interviews,
    CancellationToken cancellationToken) =>
{
    var module = await modules.GetModuleAsync(moduleId, cancellationToken);
    var engineer = await engineers.GetAsync(engineerId, cancellationToken);
    // A missing module, or a target that is not active, not of Domain kind, or in a different
    // DomainId, gives 400 with one message.
    if (module is null || engineer is not { Status: AssignmentStatus.Active, Kind: EngineerKind.Domain } || engineer.DomainId != module.DomainId)
    {
        return Results.BadRequest(new HttpValidationProblemDetails(new Dictionary<string, string[]>
        {
            ["migration"] = ["Module and target engineer must exist with the same boundary and domain, and the target must be active."]
        }));
    }
    // Counts the target's current active assignments; reaching the per-engineer maximum gives 409.
    // With a maximum of 3, a target already holding 3 is refused and one holding 2 is accepted.
    if ((await engineers.GetActiveAssignmentsAsync(cancellationToken)).Count(assignment => assignment.EngineerId == engineerId) >= AnvilStandardsPolicy.MaximumConcurrentAssignmentsPerEngineer)
    {
        return Results.Conflict();
    }
    // module still holds the pre-migration record, so module.PrimaryEngineerId is the engineer
    // being replaced. That engineer is marked Migrated in the registry, then in the interview
    // store; the second call runs only if the first returns true. Either returning false gives 404
    // after AssignPrimaryEngineerAsync has already applied. Success returns the old record with
    // the new engineer id.
    return await modules.AssignPrimaryEngineerAsync(moduleId, engineerId, cancellationToken) switch
    {
        ModuleMutationResult.Applied =>
            await engineers.SetKnowledgeInterviewStatusAsync(module.PrimaryEngineerId, KnowledgeReadinessStatus.Migrated, cancellationToken) &&
            await interviews.MarkMigratedAsync(module.PrimaryEngineerId, cancellationToken)
                ? Results.Ok(module with { PrimaryEngineerId = engineerId })
                : Results.NotFound(),
        _ => Results.NotFound()
    };
});
// Lists release candidates, narrowed to one module when moduleId is supplied.
api.MapGet("/module-releases", async (
    Guid? moduleId,
    IModuleStore store,
    CancellationToken cancellationToken) => Results.Ok(await store.GetReleaseCandidatesAsync(moduleId, cancellationToken)));
api.MapGet("/module-releases/{releaseCandidateId:guid}", async (
    Guid releaseCandidateId,
    IModuleStore store,
    CancellationToken cancellationToken) => await store.GetReleaseCandidateAsync(releaseCandidateId, cancellationToken) is { } candidate
        ? Results.Ok(candidate)
        : Results.NotFound());
// The module and mission must both exist, and a mission bound to a module must be bound to this
// one; a mission with no ModuleId is accepted. Any of these failures gives 404. ArtifactRequired
// gives 400, and results other than Created give 409.
api.MapPost("/module-releases", async (
    CreateReleaseCandidateRequest request,
    IModuleStore modules,
    IMissionStore missions,
    CancellationToken cancellationToken) => await modules.GetModuleAsync(request.Candidate.ModuleId, cancellationToken) is not { } module
        || await missions.GetAsync(request.Candidate.MissionId, cancellationToken) is not { } mission
        || mission.ModuleId is not null && mission.ModuleId != module.Id
        ? Results.NotFound()
        : (await modules.CreateReleaseCandidateAsync(request.Candidate, cancellationToken)) switch
        {
            ModuleReleaseCandidateResult.Created => Results.Ok(request.Candidate),
            ModuleReleaseCandidateResult.ArtifactRequired => Results.BadRequest(new HttpValidationProblemDetails(new Dictionary<string, string[]>
            {
                ["artifact"] = ["The supplied artifact hash and size must match an Anvil-owned build or an explicitly reviewed Hammer staged file."]
            })),
            _ => Results.Conflict()
        });
api.MapGet("/module-releases/{releaseCandidateId:guid}/reviews", async (
    Guid releaseCandidateId,
    IModuleStore store,
    CancellationToken cancellationToken) => Results.Ok(await store.GetPlatformReviewsAsync(releaseCandidateId, cancellationToken)));
// Sets the review's fields server-side. It takes the route's candidate id; the reviewer name from
// "username", then the identity name, then "Director"; and a declared authority from the request's
// sha256 flag, where true gives DirectSummary and false AdvisoryBundle.
api.MapPost("/module-releases/{releaseCandidateId:guid}/reviews", async (
    Guid releaseCandidateId,
    CreatePlatformReviewRequest request,
    ClaimsPrincipal principal,
    IModuleStore store,
    CancellationToken cancellationToken) =>
{
    var review = request.Review with
    {
        ReleaseCandidateId = releaseCandidateId,
        Reviewer = principal.FindFirstValue("username") ?? principal.Identity?.Name ?? "Director",
        DeclaredAuthority = request.sha256 ? PlatformReviewAuthority.DirectSummary : PlatformReviewAuthority.AdvisoryBundle
    };
    // An empty ModuleId, an unknown candidate, or a candidate whose module id or revision differs
    // from the review's all give the same 400. A null from the append gives a different 400.
    return review.ReleaseCandidateId != releaseCandidateId || review.ModuleId == Guid.Empty
        || await store.GetReleaseCandidateAsync(releaseCandidateId, cancellationToken) is not { } releaseCandidate
        || releaseCandidate.ModuleId != review.ModuleId
        || review.ModuleRevision != releaseCandidate.ModuleRevision
        ? Results.BadRequest(new HttpValidationProblemDetails(new Dictionary<string, string[]>
        {
            ["platformReview"] = ["The route, release boundary, and Module identity must match."]
        }))
        : await store.AppendPlatformReviewAsync(review, cancellationToken) is { }
            ? Results.Ok(review)
            : Results.BadRequest(new HttpValidationProblemDetails(new Dictionary<string, string[]>
            {
                ["platformReview"] = ["The review must bind accepted Agreement provenance and must not satisfy a Gate as another reasoning authority."]
            }));
});
// Approves a release candidate. The caller needs a non-empty "username" (otherwise 403), and the
// candidate and its module must exist (otherwise 400). The caller's access must have an EmployeeId
// and, since && binds tighter than ||, either be an Administrator not using the legacy
// administrator username, or have the Director of Operations employee id; otherwise 403. A null
// approval gives 400.
api.MapPost("/module-releases/{releaseCandidateId:guid}/director-approval", async (
    Guid releaseCandidateId,
    ClaimsPrincipal principal,
    IModuleStore store,
    CancellationToken cancellationToken) => principal.FindFirstValue("username") is not { Length: > 0 } approverUsername
    ? Results.Forbid()
    // Resolve the authenticated approver's Employee identity.  They must be an Administrator or the Director of Operations.
    : await store.GetReleaseCandidateAsync(releaseCandidateId, cancellationToken) is not { } releaseCandidate
        || await store.GetModuleAsync(releaseCandidate.ModuleId, cancellationToken) is not { } module
    ? Results.BadRequest(new HttpValidationProblemDetails(new Dictionary<string, string[]>
    {
        ["releaseCandidate"] = ["The release and its reviewable Module were not found."]
    }))
    : await store.GetAccessAsync(approverUsername, cancellationToken) is not { EmployeeId: { } approverEmployeeId } approverAccess
        || !(approverAccess.Kind == AnvilUserAccessKind.Administrator
            && approverAccess.Username != AnvilUserAccessStore.LegacyAdministratorUsername
            || approverEmployeeId == AnvilOptions.DirectorOfOperationsEmployeeId)
    ? Results.Forbid()
    : await store.ApproveReleaseCandidateAsync(releaseCandidateId, approverEmployeeId, approverUsername, "director approval", cancellationToken) is { } applied
        ? Results.Ok(new ReleaseCandidateResponse(applied))
        : Results.BadRequest(new HttpValidationProblemDetails(new Dictionary<string, string[]>
        {
            ["releaseCandidate"] = ["The release, Gates, reviewed bundles, or bound artifact are not approvable."]
        })));
// Reading the sentinel configuration needs the Administrator policy on top of the group's Director
// policy.
api.MapGet("/sentinel", async (ISentinelConfigurationStore store, CancellationToken cancellationToken) => Results.Ok(await store.GetAsync(cancellationToken))).RequireAuthorization("Administrator");
// Updates the sentinel configuration and binds it to the registry's sentinel engineer.
api.MapPut("/sentinel", async (
    SentinelConfiguration configuration,
    ClaimsPrincipal principal,
    ISentinelConfigurationStore store,
    IEngineerRegistry engineerRegistry,
    CancellationToken cancellationToken) =>
{
    // Reads the role from ClaimTypes.Role, then from "role". A role other than "Director"
    // (compared case-insensitively) gives 403. With neither claim present this check passes, and
    // the route's Administrator policy decides.
    var role = principal.FindFirstValue(ClaimTypes.Role) ?? principal.FindFirstValue("role");
    if (role is not null && !string.Equals(role, AccessRole.Director.ToString(), StringComparison.OrdinalIgnoreCase))
    {
        return Results.Forbid();
    }
    // The configuration must belong to the registry's sentinel engineer. Without one, the update
    // is refused with 503.
    var sentinel = await engineerRegistry.GetSentinelAsync(cancellationToken);
    if (sentinel is null)
    {
        return Results.Problem("Sentinel identity is unavailable.", statusCode: StatusCodes.Status503ServiceUnavailable);
    }
    // EngineerId comes from the registry, whatever the body said. Provider, model and token are
    // trimmed, and the assignment limit is clamped to 1..MaximumConcurrentAssignmentsPerEngineer;
    // with a maximum of 3, a submitted 0 becomes 1 and 10 becomes 3.
    var updated = configuration with
    {
        EngineerId = sentinel.Id,
        Provider = configuration.Provider.Trim(),
        Model = configuration.Model.Trim(),
        CentralApiToken = configuration.CentralApiToken?.Trim(),
        ActiveAssignmentLimit = Math.Min(
            AnvilStandardsPolicy.MaximumConcurrentAssignmentsPerEngineer,
            Math.Max(1, configuration.ActiveAssignmentLimit))
    };
    await store.UpdateAsync(updated, cancellationToken);
    return Results.Ok(updated);
}).RequireAuthorization("Administrator");
// Returns one engineer by id, or 404 when the registry has none.
api.MapGet("/engineers/{engineerId:guid}", async (Guid engineerId, IEngineerRegistry registry, CancellationToken cancellationToken) => await registry.GetAsync(engineerId, cancellationToken) is { } engineer ? Results.Ok(engineer) : Results.NotFound());
// Onboarding is Administrator-only, and whatever OnboardAsync produces is returned as the
// response.
api.MapPost(
    "/engineers/onboard",
    async (EngineerOnboardingRequest request, IEngineerOnboardingService onboarding, CancellationToken cancellationToken)
        => await onboarding.OnboardAsync(request, cancellationToken)).RequireAuthorization("Administrator");
// Edits an engineer profile, starting from the stored record so fields not copied from the request
// stay as stored.
api.MapPut("/engineers/{engineerId:guid}", async (Guid engineerId, EngineerProfile profile, IEngineerRegistry registry, CancellationToken cancellationToken) =>
{
    if (profile.Id != engineerId)
    {
        return Results.BadRequest(new HttpValidationProblemDetails(new Dictionary<string, string[]>
        {
            ["profile"] = ["The Engineer route must match the submitted identifier."]
        }));
    }
    var existing = await registry.GetAsync(engineerId, cancellationToken);
    if (existing is null)
    {
        return Results.NotFound();
    }
    // Kind cannot be changed through this route.
    if (profile.Kind != existing.Kind)
    {
        return Results.BadRequest(new HttpValidationProblemDetails(new Dictionary<string, string[]>
        {
            ["profile"] = ["An Engineer's kind cannot be changed; retire and replace the Engineer instead."]
        }));
    }
    // Profile administration edits the human-facing description and boundary, not runtime health,
    // retention, or archive state. Those have dedicated surfaces where applicable.
    var updated = existing with
    {
        DisplayName = profile.DisplayName.Trim(),
        OwnershipBoundary = profile.OwnershipBoundary.Trim(),
        CustomerId = profile.CustomerId,
        Capabilities = profile is SupportEngineer ? StandardEngineers.Capabilities : profile.Capabilities.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray(),
        Coordinates = profile.Coordinates,
        Origin = profile.Origin,
        ConfiguredEnvironmentVariables = profile.ConfiguredEnvironmentVariables.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray()
    };
    // For a SupportEngineer, stored capabilities are reset to StandardEngineers.Capabilities.
    // Otherwise capabilities and environment variable names are de-duplicated and sorted
    // ordinally, so ["b","a","b"] becomes ["a","b"]; display name and boundary are trimmed.
    await registry.UpsertAsync(updated, cancellationToken);
    return Results.Ok(updated);
});
// Active checkouts are listed only for an active engineer. An inactive or unknown engineer gives
// 404.
api.MapGet("/engineers/{engineerId:guid}/checkout", async (
    Guid engineerId,
    IEngineerRegistry registry,
    IEngineerCheckoutStore checkouts,
    CancellationToken cancellationToken) => await registry.GetAsync(engineerId, cancellationToken) is not { Status: AssignmentStatus.Active }
    ? Results.NotFound()
    : Results.Ok(await checkouts.ListActiveAsync(engineerId, cancellationToken)));
// Checks out an engineer for the caller with a 45-minute lease.
api.MapPost("/engineers/{engineerId:guid}/checkout", async (
    Guid engineerId,
    CheckoutEngineerRequest request,
    ClaimsPrincipal principal,
    IEngineerRegistry registry,
    IEngineerCheckoutStore checkouts,
    AnvilUserAccessStore users,
    CancellationToken cancellationToken) =>
{
    if (await registry.GetAsync(engineerId, cancellationToken) is not { Status: AssignmentStatus.Active })
    {
        return Results.NotFound();
    }
    // The caller needs an access record whose AllowedEngineerIds contains this engineer.
    if (await users.GetAsync(principal, cancellationToken) is not { } access
        || !access.AllowedEngineerIds.Contains(engineerId))
    {
        return Results.Forbid();
    }
    // If the NameIdentifier claim parses as a Guid, it must equal the access record's UserId. An
    // absent or unparsable claim falls back to that UserId.
    var principalUserId = Guid.TryParse(principal.FindFirstValue(ClaimTypes.NameIdentifier), out var parsedPrincipalUserId)
        ? parsedPrincipalUserId
        : access.UserId;
    if (principalUserId != access.UserId)
    {
        return Results.Forbid();
    }
    // If ContainsSuppliedPasswordShape flags any key or value in ClientInfo, the whole request is
    // rejected. A null ClientInfo counts as empty.
    if ((request.ClientInfo ?? [])
        .Any(static entry => AnvilStandardsPolicy.ContainsSuppliedPasswordShape(entry.Key) || AnvilStandardsPolicy.ContainsSuppliedPasswordShape(entry.Value)))
    {
        // A checkout audit record proves who held the Engineer. Client information must not supply a
        // second password-shaped account value or leave a password value on the audit ledger.
        return Results.BadRequest(new HttpValidationProblemDetails(new Dictionary<string, string[]>
        {
            ["clientInfo"] = ["Checkout client information cannot carry password-shaped values."]
        }));
    }
    // The lease ends 45 minutes from now, a blank connection method defaults to "connect", and
    // without ClientInfo the audit records {"requestedBy": username}. UtcNow is read separately
    // for expiry and creation time.
    var result = await checkouts.TryCreateAsync(new EngineerCheckout(
        Guid.NewGuid(),
        engineerId,
        principalUserId,
        access.Username,
        request.ClientApplicationId,
        string.IsNullOrWhiteSpace(request.ConnectionMethod) ? "connect" : request.ConnectionMethod.Trim(),
        Instant.FromDateTimeUtc(DateTime.UtcNow.AddMinutes(45)),
        EngineerCheckoutLifecycleState.Active,
        Instant.FromDateTimeUtc(DateTime.UtcNow),
        ClientInformation: request.ClientInfo ?? new Dictionary<string, string>(StringComparer.Ordinal) { ["requestedBy"] = access.Username }), cancellationToken);

    // EngineerUnavailable with the engineer still registered issues a session through
    // IssueSessionAsync and returns 200; if the engineer is gone, 409. EngineerCheckedOut gives
    // 409 with the blocking checkout. Any other status gives 409 carrying result.Checkout.
    return result.Status switch
    {
        EngineerCheckoutAcquisitionStatus.EngineerNotFound => Results.NotFound(),
        EngineerCheckoutAcquisitionStatus.EngineerUnavailable =>
            await registry.GetAsync(engineerId, cancellationToken) is { } existing
                ? Results.Ok(await registry.IssueSessionAsync(engineerId, existing, cancellationToken))
                : Results.Conflict(new EngineerCheckoutResponse(
                    null,
                    EngineerCheckoutAcquisitionStatus.EngineerUnavailable,
                    result.AlreadyTracked,
                    null)),
        EngineerCheckoutAcquisitionStatus.EngineerCheckedOut => Results.Conflict(new EngineerCheckoutResponse(
            result.BlockingCheckout,
            result.Status,
            result.AlreadyTracked,
            null)),
        _ => Results.Conflict(new EngineerCheckoutResponse(result.Checkout, result.Status, result.AlreadyTracked, null))
    };
});
// Renews an active checkout by checking in the blocking record and creating a fresh one held by
// the same user.
api.MapPost("/engineers/{engineerId:guid}/checkout/{checkoutId:guid}/renew", async (
    Guid engineerId,
    Guid checkoutId,
    CheckoutEngineerRequest request,
    ClaimsPrincipal principal,
    IEngineerRegistry registry,
    IEngineerCheckoutStore checkouts,
    AnvilUserAccessStore users,
    CancellationToken cancellationToken) =>
{
    // Renewal requires the original holder's Connection identity. Assignment context is retained.
    if (request.ConnectionMethod != ConnectionMethodSolo)
    {
        return Results.BadRequest(new HttpValidationProblemDetails(new Dictionary<string, string[]>
        {
            ["connectionMethod"] = ["Renewal requires the original holder's Connection identity; assignment context is retained."]
        }));
    }
    // Checks run in order: the engineer is active, the checkout exists for this engineer, it is
    // Active (409 otherwise), and the caller is its original holder (403 otherwise).
    if (await registry.GetAsync(engineerId, cancellationToken) is not { Status: AssignmentStatus.Active })
    {
        return Results.NotFound();
    }
    if (await checkouts.GetAsync(checkoutId, cancellationToken) is not { } existingCheckout || existingCheckout.EngineerId != engineerId)
    {
        return Results.NotFound();
    }
    if (existingCheckout.LifecycleState != EngineerCheckoutLifecycleState.Active)
    {
        return Results.Conflict(new EngineerCheckoutResponse(null, EngineerCheckoutAcquisitionStatus.Conflict, false, null));
    }
    if (await users.GetAsync(principal, cancellationToken) is not { } access || access.UserId != existingCheckout.HolderUserId)
    {
        return Results.Forbid();
    }
    // The new record's username comes from the claim, or is empty when the claim is missing. The
    // user id comes from the access record.
    var holderUsername = principal.FindFirstValue("username") ?? string.Empty;
    var holderUserId = access.UserId;
    var activeCheckouts = await checkouts.ListActiveAsync(engineerId, cancellationToken);
    // The record to replace is the active checkout that blocks assignment, or else the first
    // Draining one. It may not be the checkout named in the route.
    var blockingCheckout = activeCheckouts.FirstOrDefault(held => held.BlocksAssignment);
    var previousCheckout = blockingCheckout ?? activeCheckouts.FirstOrDefault(
        held => held.LifecycleState == EngineerCheckoutLifecycleState.Draining);
    var requestExpiry = Instant.FromDateTimeUtc(DateTime.UtcNow.AddMinutes(45));
    // The new lease is now plus 45 minutes unless the old one lasts longer. At 10:00 the request
    // expiry is 10:45: an old lease ending at 11:00 keeps 11:00, while one ending at 10:30 gives
    // 10:45.
    if (previousCheckout is not null && requestExpiry.ToDateTimeUtc() <= previousCheckout.ExpiresAt.ToDateTimeUtc())
    {
        // A standard Connection request is the administrative renewal boundary: it may extend a
        // draining tenure that remains safety-bounded by its current expiry.
        requestExpiry = previousCheckout.ExpiresAt;
    }
    // A durable draining Checkout without its Assignment still blocks Instantiation. A successful
    // standard renewal therefore finalizes the old record and registers a fresh current Checkout.
    if (previousCheckout is not null
        && !await checkouts.SupersedeAndCheckInAsync(previousCheckout.Id, Instant.FromDateTimeUtc(DateTime.UtcNow), cancellationToken))
    {
        // When SupersedeAndCheckInAsync fails, the active list is read again so the 409 reports
        // whatever blocks assignment now.
        var latest = await checkouts.ListActiveAsync(engineerId, cancellationToken);
        return Results.Conflict(new EngineerCheckoutResponse(
            latest.FirstOrDefault(held => held.BlocksAssignment),
            EngineerCheckoutAcquisitionStatus.Conflict,
            false,
            null));
    }
    // The new record uses ConnectionMethodSolo and the computed expiry. ClientInfo defaults to a
    // requestedBy entry as on first checkout.
    var result = await checkouts.TryCreateAsync(new EngineerCheckout(
        Guid.NewGuid(),
        engineerId,
        holderUserId,
        holderUsername,
        request.ClientApplicationId,
        ConnectionMethodSolo,
        requestExpiry,
        EngineerCheckoutLifecycleState.Active,
        Instant.FromDateTimeUtc(DateTime.UtcNow),
        ClientInformation: request.ClientInfo ?? new Dictionary<string, string>(StringComparer.Ordinal) { ["requestedBy"] = holderUsername }), cancellationToken);
    // Result mapping matches the first checkout route, with the same EngineerUnavailable session
    // reissue.
    return result.Status switch
    {
        EngineerCheckoutAcquisitionStatus.EngineerNotFound => Results.NotFound(),
        EngineerCheckoutAcquisitionStatus.EngineerUnavailable =>
            // Its retained assignment is active but has no current checkout, so a renewal can restore
            // the standard lease without reinstantiating the assignment.
            await registry.GetAsync(engineerId, cancellationToken) is { } existing
                ? Results.Ok(await registry.IssueSessionAsync(engineerId, existing, cancellationToken))
                : Results.Conflict(new EngineerCheckoutResponse(
                    null,
                    EngineerCheckoutAcquisitionStatus.EngineerUnavailable,
                    result.AlreadyTracked,
                    null)),
        EngineerCheckoutAcquisitionStatus.EngineerCheckedOut => Results.Conflict(new EngineerCheckoutResponse(
            result.BlockingCheckout,
            result.Status,
            result.AlreadyTracked,
            null)),
        _ => Results.Conflict(new EngineerCheckoutResponse(result.Checkout, result.Status, result.AlreadyTracked, null))
    };
});
// Releases a checkout. Only its holder may do so, and only with the solo connection method.
api.MapPost("/engineers/{engineerId:guid}/checkout/{checkoutId:guid}/check-in", async (
    Guid engineerId,
    Guid checkoutId,
    CheckoutEngineerRequest request,
    ClaimsPrincipal principal,
    IEngineerRegistry registry,
    IEngineerCheckoutStore checkouts,
    AnvilUserAccessStore users,
    CancellationToken cancellationToken) =>
{
    if (request.ConnectionMethod != ConnectionMethodSolo)
    {
        return Results.BadRequest(new HttpValidationProblemDetails(new Dictionary<string, string[]>
        {
            ["connectionMethod"] = ["Releasing a tenure requires the original holder's Connection identity; assignment context is retained."]
        }));
    }
    if (await checkouts.GetAsync(checkoutId, cancellationToken) is not { } checkout || checkout.EngineerId != engineerId)
    {
        return Results.NotFound();
    }
    if (await users.GetAsync(principal, cancellationToken) is not { } access || access.UserId != checkout.HolderUserId)
    {
        return Results.Forbid();
    }
    // False from CheckInAsync gives 409; success gives 204 with no body.
    if (!await checkouts.CheckInAsync(checkoutId, Instant.FromDateTimeUtc(DateTime.UtcNow), cancellationToken))
    {
        return Results.Conflict(new EngineerCheckoutResponse(null, EngineerCheckoutAcquisitionStatus.Conflict, false, null));
    }
    return Results.NoContent();
});
// A Director forces a checkout's release. The caller must have a username, the engineer must be
// active, and the checkout must belong to that engineer.
api.MapPost("/engineers/{engineerId:guid}/checkout/{checkoutId:guid}/force-release", async (
    Guid engineerId,
    Guid checkoutId,
    ClaimsPrincipal principal,
    IEngineerRegistry registry,
    IEngineerCheckoutStore checkouts,
    IPlatformOperationsStore operations,
    CancellationToken cancellationToken) =>
{
    if (principal.FindFirstValue("username") is not { Length: > 0 } requester)
    {
        return Results.Forbid();
    }
    if (await registry.GetAsync(engineerId, cancellationToken) is not { Status: AssignmentStatus.Active })
    {
        return Results.NotFound();
    }
    if (await checkouts.GetAsync(checkoutId, cancellationToken) is not { } checkout || checkout.EngineerId != engineerId)
    {
        return Results.NotFound();
    }
    // The keys of the open work counts are cast to MissionStatus and passed to ForceCheckInAsync
    // with a fixed reason and the requester. False gives 409.
    var openCounts = await operations.GetOpenWorkCountsAsync(engineerId, cancellationToken);
    var openMissions = openCounts.Keys.Select(status => (MissionStatus)status).ToArray();
    if (!await checkouts.ForceCheckInAsync(checkoutId, "Director requested release of the standard connection.", requester, Instant.FromDateTimeUtc(DateTime.UtcNow), openMissions, cancellationToken))
    {
        return Results.Conflict();
    }
    return Results.NoContent();
});
// limit defaults to 50 and is clamped to 1..200, so 500 becomes 200 and 0 becomes 1.
api.MapGet("/engineers/{engineerId:guid}/checkout/history", async (
    Guid engineerId,
    int? limit,
    IEngineerRegistry registry,
    IEngineerCheckoutStore checkouts,
    CancellationToken cancellationToken) => await registry.GetAsync(engineerId, cancellationToken) is not { Status: AssignmentStatus.Active }
    ? Results.NotFound()
    : Results.Ok(await checkouts.ListHistoryAsync(engineerId, Math.Clamp(limit ?? 50, 1, 200), cancellationToken)));
// Lists sessions, for one engineer when engineerId is given.
api.MapGet("/sessions", async (Guid? engineerId, IPlatformOperationsStore store, CancellationToken cancellationToken) =>
    Results.Ok(await store.GetSessionsAsync(engineerId, cancellationToken)));
// Starts an engineering session against an active checkout.
api.MapPost("/engineers/{engineerId:guid}/sessions", async (
    Guid engineerId,
    StartEngineeringSessionRequest request,
    ClaimsPrincipal principal,
    IEngineerRegistry registry,
    IEngineerCheckoutStore checkouts,
    IPlatformOperationsStore store,
    CancellationToken cancellationToken) =>
{
    if (await registry.GetAsync(engineerId, cancellationToken) is not { } engineer || engineer.Status != AssignmentStatus.Active)
    {
        return Results.NotFound();
    }
    var checkout = await checkouts.GetAsync(request.CheckoutId, cancellationToken);
    // When the checkout is null, the null-conditional comparison is true and short-circuits. So an
    // unknown checkout, one belonging to another engineer, or one not Active all give 409.
    if (checkout?.EngineerId != engineerId || checkout.LifecycleState != EngineerCheckoutLifecycleState.Active)
    {
        return Results.Conflict();
    }
    // Domain engineers cannot start direct sessions here.
    if (engineer.Kind == EngineerKind.Domain)
    {
        return Results.BadRequest(new HttpValidationProblemDetails(new Dictionary<string, string[]>
        {
            ["session"] = ["Direct Domain sessions require an admitted Module."]
        }));
    }
    var attribution = IdentityAttribution.Resolve(
        principal,
        request.Classification,
        request.CustomerId,
        reservedCustomerId: AttachmentPolicy.AnvilOwnerCustomerId);
    // A null attribution means the identity could not be resolved and gives 400.
    if (attribution is null)
    {
        return Results.BadRequest(new HttpValidationProblemDetails(new Dictionary<string, string[]> { ["session"] = ["A totally opaque identity is rejected."] }));
    }
    // A new session id is generated, it starts now with no end time, and the purpose is trimmed.
    // False from UpsertSessionAsync gives 409.
    var session = new EngineeringSession(
        Guid.NewGuid(),
        engineerId,
        checkout.Id,
        Instant.FromDateTimeUtc(DateTime.UtcNow),
        null,
        request.Purpose.Trim(),
        "Active human-engineer Session",
        EngineeringSessionStatus.Active,
        EngineeringProjectId: request.EngineeringProjectId,
        AgreementId: request.AgreementId,
        Attribution: attribution);
    return await store.UpsertSessionAsync(session, cancellationToken) ? Results.Ok(session) : Results.Conflict();
});
// Completes a session. The caller's access must allow organization access, otherwise 403.
api.MapPost("/sessions/{sessionId:guid}/complete", async (
    Guid sessionId,
    CompleteEngineeringSessionRequest request,
    ClaimsPrincipal principal,
    IPlatformOperationsStore store,
    AnvilUserAccessStore users,
    CancellationToken cancellationToken) =>
{
    if (await users.GetAsync(principal, cancellationToken) is not { CanAccessOrganization: true })
    {
        return Results.Forbid();
    }
    if (await store.GetSessionAsync(sessionId, cancellationToken) is { } session)
    {
        // A Mission is part of the same human work graph as its Session. Close any
        // open Mission before the Session so pending and currently assigned work cannot
        // remain behind a completed Session pointer.
        if (session.MissionId is { } missionId && await store.GetAsync(missionId, cancellationToken) is { Status: not MissionStatus.Completed and not MissionStatus.Cancelled } mission)
        {
            // The mission's closing note is the outcome if given, otherwise the summary. Missions
            // already Completed or Cancelled are left as they are.
            await store.UpdateStatusAsync(missionId, MissionStatus.Completed, request.Outcome ?? request.Summary, cancellationToken);
        }
        // A null from CompleteSessionAsync gives a 500 problem. The response is the session read
        // before completion with the request's fields laid over it, not a fresh read from the
        // store.
        return await store.CompleteSessionAsync(sessionId, request.Summary, request.EvidenceIds, request.Outcome, cancellationToken) is null ? Results.Problem() : Results.Ok(session with { Status = EngineeringSessionStatus.Completed, CompletedAt = null, Summary = request.Summary, EvidenceIds = request.EvidenceIds, Outcome = request.Outcome });
    }
    return Results.NotFound();
});
// Billing records, for one customer when customerId is given.
api.MapGet("/billing", async (Guid? customerId, IPlatformOperationsStore store, CancellationToken cancellationToken) => Results.Ok(await store.GetBillingRecordsAsync(customerId, cancellationToken)));
// Reviews are listed only for an existing mission; otherwise 404.
api.MapGet("/missions/{missionId:guid}/reviews", async (Guid missionId, IMissionStore store, IPlatformOperationsStore operations, CancellationToken cancellationToken) =>
    await operations.MissionExistsAsync(missionId, cancellationToken) ? Results.Ok(await store.GetReviewsAsync(missionId, cancellationToken)) : Results.NotFound());
// Appends a mission review after the route and body ids match and the mission exists. A null from
// the append gives 400.
api.MapPost("/missions/{missionId:guid}/reviews", async (Guid missionId, MissionReview review, IMissionStore store, IPlatformOperationsStore operations, CancellationToken cancellationToken) =>
{
    if (review.MissionId != missionId)
    {
        return Results.BadRequest(new HttpValidationProblemDetails(new Dictionary<string, string[]>
        {
            ["review"] = ["The review route and mission identifier must match."]
        }));
    }
    if (!await operations.MissionExistsAsync(missionId, cancellationToken))
    {
        return Results.NotFound();
    }
    return await store.AppendReviewAsync(review, cancellationToken) is { } stored
        ? Results.Ok(stored)
        : Results.BadRequest(new HttpValidationProblemDetails(new Dictionary<string, string[]>
        {
            ["review"] = ["Customer-attributable review comments must not identify other customers or external systems."]
        }));
});
// Current rules of engagement for a known engineer; 404 otherwise.
api.MapGet("/engineers/{engineerId:guid}/rules-of-engagement", async (Guid engineerId, IEngineerRegistry registry, IRulesOfEngagementStore rules, CancellationToken cancellationToken) => await registry.GetAsync(engineerId, cancellationToken) is null ? Results.NotFound() : Results.Ok(await rules.GetCurrentAsync(engineerId, cancellationToken)));
api.MapGet("/engineers/{engineerId:guid}/rules-of-engagement/history", async (Guid engineerId, IEngineerRegistry registry, IRulesOfEngagementStore rules, CancellationToken cancellationToken) => await registry.GetAsync(engineerId, cancellationToken) is null ? Results.NotFound() : Results.Ok(await rules.GetHistoryAsync(engineerId, cancellationToken)));
// Appends a rules-of-engagement document stamped with the current time. InvalidOperationException
// from the store gives 409 with its message.
api.MapPost("/engineers/{engineerId:guid}/rules-of-engagement", async (Guid engineerId, AppendRulesOfEngagementRequest request, IEngineerRegistry registry, IRulesOfEngagementStore rules, CancellationToken cancellationToken) =>
{
    if (await registry.GetAsync(engineerId, cancellationToken) is null)
    {
        return Results.NotFound();
    }
    if (request.Document.EngineerId != engineerId)
    {
        return Results.BadRequest(new HttpValidationProblemDetails(new Dictionary<string, string[]> { ["document"] = ["The route and document Engineer must match."] }));
    }
    try
    {
        return Results.Ok(await rules.AppendAsync(request.Document, Instant.FromDateTimeUtc(DateTime.UtcNow), cancellationToken));
    }
    catch (InvalidOperationException exception)
    {
        return Results.Conflict(new HttpValidationProblemDetails(new Dictionary<string, string[]> { ["document"] = [exception.Message] }));
    }
});
api.MapGet("/engineers/{engineerId:guid}/knowledge", async (Guid engineerId, IEngineerRegistry registry, IKnowledgeInterviewStore interviews, CancellationToken cancellationToken) => await registry.GetAsync(engineerId, cancellationToken) is null ? Results.NotFound() : Results.Ok(await interviews.GetCurrentAsync(engineerId, cancellationToken)));
// Appends a knowledge interview for a known engineer.
api.MapPost("/engineers/{engineerId:guid}/knowledge", async (Guid engineerId, KnowledgeInterview interview, IEngineerRegistry registry, IKnowledgeInterviewStore interviews, CancellationToken cancellationToken) =>
{
    if (await registry.GetAsync(engineerId, cancellationToken) is null)
    {
        return Results.NotFound();
    }
    // The route engineer and a non-blank author are both required.
    if (interview.EngineerId != engineerId || string.IsNullOrWhiteSpace(interview.Author))
    {
        return Results.BadRequest(new HttpValidationProblemDetails(new Dictionary<string, string[]> { ["interview"] = ["An author and the route Engineer are required."] }));
    }
    try
    {
        // The store owns the revision, both Engineer projections, and the matching
        // Module projection. Attach the current unmigrated Module, when present,
        // so creation and correction form a revision chain.
        var current = await registry.GetSelfArchiveMetadataAsync(engineerId, cancellationToken);
        var recorded = interview with
        {
            PreviousRevisionId = current?.KnowledgeInterviewRevisionId,
            RecordedAt = Instant.FromDateTimeUtc(DateTime.UtcNow),
            ModuleId = current?.KnowledgeModuleId
        };
        return Results.Ok(await interviews.AppendAsync(recorded, cancellationToken));
    }
    catch (InvalidOperationException exception)
    {
        // InvalidOperationException from the revision chain gives 409 carrying the store's
        // message.
        return Results.Conflict(new HttpValidationProblemDetails(new Dictionary<string, string[]> { ["interview"] = [exception.Message] }));
    }
});
api.MapGet("/engineers/{engineerId:guid}/workspace-discovery", async (
    Guid engineerId,
    IEngineerRegistry registry,
    IWorkspaceDiscoveryStore discoveries,
    CancellationToken cancellationToken) => await registry.GetAsync(engineerId, cancellationToken) is null
    ? Results.NotFound()
    : Results.Ok(await discoveries.GetCurrentAsync(engineerId, cancellationToken)));
// Records a workspace discovery snapshot, then rebuilds the engineer's capability inventory from
// it.
api.MapPut("/engineers/{engineerId:guid}/workspace-discovery", async (
    Guid engineerId,
    WorkspaceDiscoverySnapshot snapshot,
    IEngineerRegistry registry,
    IWorkspaceDiscoveryStore discoveries,
    CancellationToken cancellationToken) =>
{
    var engineer = await registry.GetAsync(engineerId, cancellationToken);
    if (engineer is null)
    {
        return Results.NotFound();
    }
    if (snapshot.EngineerId != engineerId || string.IsNullOrWhiteSpace(snapshot.Author) || string.IsNullOrWhiteSpace(snapshot.WorkspaceRoot))
    {
        return Results.BadRequest(new HttpValidationProblemDetails(new Dictionary<string, string[]>
        {
            ["snapshot"] = ["An author, workspace root, and the route Engineer are required."]
        }));
    }

    // Names and classifications are trimmed, empty names are dropped, and duplicates by name keep
    // the first. So " git ", "git" and "" become a single "git".
    var capabilities = snapshot.Capabilities
        .Select(static capability => capability with { Name = capability.Name.Trim(), Classification = capability.Classification.Trim() })
        .Where(static capability => capability.Name.Length > 0)
        .DistinctBy(static capability => capability.Name, StringComparer.Ordinal)
        .ToArray();
    var recordedAt = Instant.FromDateTimeUtc(DateTime.UtcNow);
    // The diff is computed against the engineer's current Capabilities before they are replaced.
    var diff = DiffDiscoverySnapshots(engineer.Capabilities, capabilities, recordedAt);
    var recorded = snapshot with
    {
        Capabilities = capabilities,
        Diff = diff,
        RecordedAt = recordedAt
    };
    // The snapshot is appended before the registry is touched. A failed append gives 409 and
    // leaves the engineer unchanged.
    var appended = await discoveries.AppendAsync(recorded, cancellationToken);
    if (!appended)
    {
        return Results.Conflict(new HttpValidationProblemDetails(new Dictionary<string, string[]>
        {
            ["snapshot"] = ["Discovery evidence was not appended; the current Engineer could not be updated."]
        }));
    }

    var inventory = capabilities.Select(static capability => capability.Name).ToArray();
    // Capabilities become exactly the names in this snapshot. The inventory also carries the
    // snapshot's tool and runtime versions and required environment variables, stamped with the
    // same time.
    await registry.UpsertAsync(engineer with
    {
        Capabilities = inventory,
        Inventory = new EngineerInventory(
            inventory,
            recorded.ToolVersions,
            recorded.RuntimeVersions,
            recorded.RequiredEnvironmentVariables,
            "Agreement-bound workspace discovery",
            null,
            recordedAt)
    }, cancellationToken);
    return Results.Ok(recorded);
});
// Triggers a discovery verification run for an engineer the caller may access.
api.MapPost("/engineers/{engineerId:guid}/workspace-discovery/verify", async (
    Guid engineerId,
    ClaimsPrincipal principal,
    IEngineerRegistry registry,
    WorkspaceDiscoveryService discoveryService,
    AnvilUserAccessStore users,
    CancellationToken cancellationToken) =>
{
    if (principal.FindFirstValue("username") is not { Length: > 0 } requester)
    {
        return Results.Forbid();
    }
    if (await registry.GetAsync(engineerId, cancellationToken) is not { } engineer)
    {
        return Results.NotFound();
    }
    if (await users.GetAsync(principal, cancellationToken) is not { } access ||
        !access.AllowedEngineerIds.Contains(engineerId))
    {
        return Results.Forbid();
    }

    var recorded = await discoveryService.VerifyAsync(engineer, requester, cancellationToken);
    // A null result, meaning discovery failed or no connection was available, gives 502.
    return recorded is null
        ? Results.Problem("Workspace discovery failed or no established Connection was available.", statusCode: StatusCodes.Status502BadGateway)
        : Results.Ok(recorded);
});
// Records an executor-local workspace assignment; Administrator only.
api.MapPost("/engineers/{engineerId:guid}/workspace-discovery/assignment", async (
    Guid engineerId,
    ConnectWorkspaceAssignment request,
    ClaimsPrincipal principal,
    IEngineerRegistry registry,
    ConnectWorkspaceDiscovery discovery,
    CancellationToken cancellationToken) =>
{
    if (await registry.GetAsync(engineerId, cancellationToken) is not { } engineer)
    {
        return Results.NotFound();
    }
    // The root must be non-blank and fully qualified, so "work" is rejected and "/srv/work"
    // accepted.
    var rootText = (request.WorkspaceRoot ?? string.Empty).Trim();
    if (string.IsNullOrWhiteSpace(rootText) || !Path.IsPathFullyQualified(rootText))
    {
        return Results.BadRequest(new HttpValidationProblemDetails(new Dictionary<string, string[]>
        {
            ["workspaceRoot"] = ["A fully-qualified executor-local workspace root is required."]
        }));
    }
    // GetFullPath normalizes the root, turning "/srv/a/../b" into "/srv/b". Capabilities without
    // names are dropped, a blank classification becomes "workspace", and the requester falls back
    // to the Director role name.
    var recorded = await discovery.RecordAssignmentAsync(
        engineer,
        principal.FindFirstValue("username") ?? AccessRole.Director.ToString(),
        Path.GetFullPath(rootText),
        (request.Capabilities ?? [])
            .Where(static capability => !string.IsNullOrWhiteSpace(capability.Name))
            .Select(static capability => new DiscoveredWorkspaceCapability(
                capability.Name!.Trim(),
                string.IsNullOrWhiteSpace(capability.Classification) ? "workspace" : capability.Classification!.Trim(),
                capability.IsReadOnly,
                capability.RequiresApproval)),
        cancellationToken);
    return recorded is null
        ? Results.Conflict(new HttpValidationProblemDetails(new Dictionary<string, string[]>
        {
            ["workspaceRoot"] = ["Discovery evidence was not appended; the current Engineer could not be updated."]
        }))
        : Results.Ok(recorded);
}).RequireAuthorization("Administrator");
// Reports SSH executor trust status for the engineer and the caller's username (empty if missing).
// Null gives 404.
api.MapGet("/engineers/{engineerId:guid}/workspace-discovery/ssh-executor", async (
    Guid engineerId,
    ClaimsPrincipal principal,
    IEngineerRegistry registry,
    ConnectWorkspaceTrust trust,
    CancellationToken cancellationToken) =>
{
    if (await registry.GetAsync(engineerId, cancellationToken) is not { } engineer)
    {
        return Results.NotFound();
    }
    var status = await trust.GetStatusAsync(engineerId, principal.FindFirstValue("username") ?? string.Empty, cancellationToken);
    return status is null ? Results.NotFound() : Results.Ok(status);
});
api.MapPost("/engineers/{engineerId:guid}/workspace-discovery/ssh-executor", async (
    Guid engineerId,
    ConnectWorkspaceApproval request,
    ClaimsPrincipal principal,
    IEngineerRegistry registry,
    ConnectWorkspaceTrust trust,
    CancellationToken cancellationToken) =>
{
    if (await registry.GetAsync(engineerId, cancellationToken) is not { } engineer)
    {
        return Results.NotFound();
    }
    // Accredits the SSH executor from a package file name and an accepted host key fingerprint.
    // Null gives 400.
    var status = await trust.AccreditAsync(
        engineer,
        principal.FindFirstValue("username") ?? string.Empty,
        request.PackageFileName,
        request.AcceptedHostKeyFingerprintSha256,
        cancellationToken);
    if (status is null)
    {
        return Results.BadRequest(new HttpValidationProblemDetails(new Dictionary<string, string[]>
        {
            ["sshExecutor"] = ["A verified Connect binding and the presented host key fingerprint are required."]
        }));
    }
    return Results.Ok(status);
}).RequireAuthorization("Administrator");
api.MapDelete("/engineers/{engineerId:guid}/workspace-discovery/ssh-executor", async (
    Guid engineerId,
    ClaimsPrincipal principal,
    IEngineerRegistry registry,
    ConnectWorkspaceTrust trust,
    CancellationToken cancellationToken) =>
{
    if (await registry.GetAsync(engineerId, cancellationToken) is not { } engineer)
    {
        return Results.NotFound();
    }
    // Only the revoked status from the returned pair is sent back.
    var (revoked, verifier) = await trust.RevokeAsync(
        engineer,
        principal.FindFirstValue("username") ?? string.Empty,
        cancellationToken);
    return Results.Ok(revoked);
}).RequireAuthorization("Administrator");
// First half of SSH discovery. Same caller checks as verification; null from BeginAsync gives 409.
api.MapPost("/engineers/{engineerId:guid}/workspace-discovery/ssh-begin", async (
    Guid engineerId,
    ClaimsPrincipal principal,
    IEngineerRegistry registry,
    ConnectWorkspaceDiscovery discovery,
    AnvilUserAccessStore users,
    CancellationToken cancellationToken) =>
{
    if (principal.FindFirstValue("username") is not { Length: > 0 } requester)
    {
        return Results.Forbid();
    }
    if (await registry.GetAsync(engineerId, cancellationToken) is not { } engineer)
    {
        return Results.NotFound();
    }
    if (await users.GetAsync(principal, cancellationToken) is not { } access || !access.AllowedEngineerIds.Contains(engineerId))
    {
        return Results.Forbid();
    }
    return await discovery.BeginAsync(engineer, requester, cancellationToken) is { } issued
        ? Results.Ok(issued)
        : Results.Conflict();
});
// Second half of SSH discovery, taking the signed receipt. The caller checks match the begin step,
// and null gives 409.
api.MapPost("/engineers/{engineerId:guid}/workspace-discovery/ssh-complete", async (
    Guid engineerId,
    SignedConnectWorkspaceReceipt request,
    ClaimsPrincipal principal,
    IEngineerRegistry registry,
    ConnectWorkspaceDiscovery discovery,
    AnvilUserAccessStore users,
    CancellationToken cancellationToken) =>
{
    if (principal.FindFirstValue("username") is not { Length: > 0 } requester)
    {
        return Results.Forbid();
    }
    if (await registry.GetAsync(engineerId, cancellationToken) is not { } engineer)
    {
        return Results.NotFound();
    }
    if (await users.GetAsync(principal, cancellationToken) is not { } access || !access.AllowedEngineerIds.Contains(engineerId))
    {
        return Results.Forbid();
    }
    return await discovery.CompleteAsync(engineer, requester, request, cancellationToken) is { } recorded
        ? Results.Ok(recorded)
        : Results.Conflict();
});
// limit defaults to 25 and is passed through unclamped.
api.MapGet("/engineers/{engineerId:guid}/workspace-discovery/history", async (
    Guid engineerId,
    int? limit,
    IEngineerRegistry registry,
    AnvilWorkspaceDiscoveryStore discoveries,
    CancellationToken cancellationToken) => await registry.GetAsync(engineerId, cancellationToken) is null
    ? Results.NotFound()
    : Results.Ok(await discoveries.ListHistoryAsync(engineerId, limit ?? 25, cancellationToken)));
// includeClosed is a non-nullable bool query parameter, so minimal APIs treat it as required.
api.MapGet("/engineers/{engineerId:guid}/missions", async (Guid engineerId, bool includeClosed, IEngineerRegistry registry, IMissionStore store, CancellationToken cancellationToken) => await registry.GetAsync(engineerId, cancellationToken) is null ? Results.NotFound() : Results.Ok(await store.GetForEngineerAsync(engineerId, includeClosed, cancellationToken)));
api.MapGet("/missions/{missionId:guid}", async (Guid missionId, IMissionStore store, CancellationToken cancellationToken) => await store.GetAsync(missionId, cancellationToken) is { } mission ? Results.Ok(mission) : Results.NotFound());
// A mismatched id or unknown engineer gives a bare 400. Otherwise the upsert result is returned.
api.MapPut("/missions/{missionId:guid}", async (Guid missionId, EngineerMission mission, IEngineerRegistry engineers, IMissionStore store, CancellationToken cancellationToken) => mission.Id == missionId && await engineers.GetAsync(mission.EngineerId, cancellationToken) is not null ? Results.Ok(await store.UpsertAsync(mission, cancellationToken)) : Results.BadRequest());
// Reads a page of evidence, with limit defaulting to 100, limited to this engineer's id and the
// Spark protocol version.
api.MapGet("/engineers/{engineerId:guid}/evidence/{collection}", async (Guid engineerId, string collection, string protocol, long? since, long? until, int? limit, IEngineerRegistry registry, SqliteOperationsStore store, CancellationToken cancellationToken) => await registry.GetAsync(engineerId, cancellationToken) is null ? Results.NotFound() : Results.Ok(await store.EvidenceReadService.ReadAsync(collection, protocol, new MemoryTransparencyContract.PageRequest { Since = since, Until = until, Limit = limit ?? 100 }, new[] { engineerId }, AnvilSparkPolicy.ProtocolVersion, cancellationToken)));
// Reads a single evidence record with surrounding context counts, each defaulting to 0.
api.MapGet("/engineers/{engineerId:guid}/evidence/{collection}/{recordId:guid}", async (Guid engineerId, string collection, Guid recordId, string protocol, int? contextBefore, int? contextAfter, IEngineerRegistry registry, SqliteOperationsStore store, CancellationToken cancellationToken) => await registry.GetAsync(engineerId, cancellationToken) is null ? Results.NotFound() : Results.Ok(await store.EvidenceReadService.ReadRecordAsync(collection, protocol, recordId, contextBefore ?? 0, contextAfter ?? 0, new[] { engineerId }, AnvilSparkPolicy.ProtocolVersion, cancellationToken)));
// limit defaults to 200 and is clamped to 1..1000.
api.MapGet("/engineers/{engineerId:guid}/timeline", async (Guid engineerId, int? limit, IEngineerRegistry registry, IEngineerTimelineStore timeline, CancellationToken cancellationToken) =>
    await registry.GetAsync(engineerId, cancellationToken) is null
        ? Results.NotFound()
        : Results.Ok(await timeline.GetForEngineerAsync(engineerId, Math.Clamp(limit ?? 200, 1, 1000), cancellationToken)));
// The route engineer id replaces the body's. A null append gives 409 about the advisory metadata.
api.MapPost("/engineers/{engineerId:guid}/timeline", async (Guid engineerId, EngineerTimelineEntry entry, IEngineerRegistry registry, IEngineerTimelineStore timeline, CancellationToken cancellationToken) =>
    await registry.GetAsync(engineerId, cancellationToken) is null
        ? Results.NotFound()
        : await timeline.TryAppendAsync(entry with { EngineerId = engineerId }, cancellationToken) is {} appended
            ? Results.Ok(appended)
            : Results.Conflict(new HttpValidationProblemDetails(new Dictionary<string, string[]> { ["entry"] = ["Advisory metadata must be a JSON object without a duplicate member name."] })));
// limit is passed to the journal as given, including null.
api.MapGet("/engineers/{engineerId:guid}/journal", async (Guid engineerId, int? limit, IEngineerRegistry registry, IEngineeringJournal journal, CancellationToken cancellationToken) =>
    await registry.GetAsync(engineerId, cancellationToken) is null
        ? Results.NotFound()
        : Results.Ok(await journal.GetAsync(engineerId, limit, cancellationToken)));
// The body's engineer must match the route and the summary must be non-blank; otherwise a bare
// 400.
api.MapPost("/engineers/{engineerId:guid}/journal", async (Guid engineerId, EngineeringJournalEntry entry, IEngineerRegistry registry, IEngineeringJournal journal, CancellationToken cancellationToken) =>
    await registry.GetAsync(engineerId, cancellationToken) is null
        ? Results.NotFound()
        : entry.EngineerId != engineerId || string.IsNullOrWhiteSpace(entry.Summary) ? Results.BadRequest() : Results.Ok(await journal.AppendAsync(entry, cancellationToken)));
api.MapGet("/engineers/{engineerId:guid}/intelligence/working", async (Guid engineerId, IEngineerRegistry registry, IOperationalIntelligenceStore intelligence, CancellationToken cancellationToken) =>
    await registry.GetAsync(engineerId, cancellationToken) is null
        ? Results.NotFound()
        : Results.Ok(await intelligence.GetCurrentAsync(engineerId, cancellationToken)));
// History limit defaults to 25 and is clamped to 1..MaximumMemoryHistoryItems.
api.MapGet("/engineers/{engineerId:guid}/intelligence", async (Guid engineerId, int? limit, IEngineerRegistry registry, IOperationalIntelligenceStore intelligence, CancellationToken cancellationToken) =>
    await registry.GetAsync(engineerId, cancellationToken) is null
        ? Results.NotFound()
        : Results.Ok(await intelligence.GetHistoryAsync(engineerId, Math.Clamp(limit ?? 25, 1, AnvilOperationsStandardsPolicy.MaximumMemoryHistoryItems), cancellationToken)));
api.MapPost("/engineers/{engineerId:guid}/intelligence", async (Guid engineerId, VerifiedIntelligenceFact fact, IEngineerRegistry registry, IOperationalIntelligenceStore intelligence, CancellationToken cancellationToken) =>
{
    if (await registry.GetAsync(engineerId, cancellationToken) is null)
    {
        return Results.NotFound();
    }
    // A mismatched engineer gives 400, and a null append gives 503.
    return fact.EngineerId != engineerId
            ? Results.BadRequest(new HttpValidationProblemDetails(new Dictionary<string, string[]>
            {
                ["fact"] = ["The route Engineer and record Engineer must match."]
            }))
            : await intelligence.AppendAsync(fact, cancellationToken) is { } recorded
                ? Results.Ok(recorded)
                : Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
});
api.MapGet("/engineers/{engineerId:guid}/memory", async (Guid engineerId, IEngineerRegistry registry, IOperationalMemoryStore memory, CancellationToken cancellationToken) =>
    await registry.GetAsync(engineerId, cancellationToken) is null
        ? Results.NotFound()
        : Results.Ok(await memory.GetCurrentAsync(engineerId, cancellationToken)));
// Uses the same 25 default and the same MaximumMemoryHistoryItems ceiling as intelligence history.
api.MapGet("/engineers/{engineerId:guid}/memory/history", async (Guid engineerId, int? limit, IEngineerRegistry registry, IOperationalMemoryStore memory, CancellationToken cancellationToken) =>
    await registry.GetAsync(engineerId, cancellationToken) is null
        ? Results.NotFound()
        : Results.Ok(await memory.GetHistoryAsync(engineerId, Math.Clamp(limit ?? 25, 1, AnvilOperationsStandardsPolicy.MaximumMemoryHistoryItems), cancellationToken)));
api.MapPost("/engineers/{engineerId:guid}/memory", async (Guid engineerId, OperationalMemorySnapshot snapshot, IEngineerRegistry registry, IOperationalMemoryStore memory, CancellationToken cancellationToken) =>
{
    if (await registry.GetAsync(engineerId, cancellationToken) is null)
    {
        return Results.NotFound();
    }
    // The engineer must match the route, and the author agent, reasoning engine and model must all
    // be non-blank. A null append gives 503.
    if (snapshot.EngineerId != engineerId || string.IsNullOrWhiteSpace(snapshot.AuthorAgent) || string.IsNullOrWhiteSpace(snapshot.AuthorReasoningEngine) || string.IsNullOrWhiteSpace(snapshot.AuthorModel))
    {
        return Results.BadRequest(new HttpValidationProblemDetails(new Dictionary<string, string[]>
        {
            ["snapshot"] = ["An engineer, active agent, reasoning engine, and model are required."]
        }));
    }
    return await memory.AppendAsync(snapshot, cancellationToken) is { } recorded
        ? Results.Ok(recorded)
        : Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
});
// Telemetry limit defaults to 50, clamped to 1..MaximumTelemetrySynopsesPerEngineer.
api.MapGet("/engineers/{engineerId:guid}/session-telemetry", async (Guid engineerId, int? limit, IEngineerRegistry registry, IReasoningSessionTelemetryStore telemetry, CancellationToken cancellationToken) =>
    await registry.GetAsync(engineerId, cancellationToken) is null
        ? Results.NotFound()
        : Results.Ok(await telemetry.GetAsync(engineerId, Math.Clamp(limit ?? 50, 1, AnvilOperationsStandardsPolicy.MaximumTelemetrySynopsesPerEngineer), cancellationToken)));
api.MapPost("/engineers/{engineerId:guid}/session-telemetry", async (Guid engineerId, ReasoningSessionTelemetry snapshot, IEngineerRegistry registry, IReasoningSessionTelemetryStore telemetry, CancellationToken cancellationToken) =>
{
    if (await registry.GetAsync(engineerId, cancellationToken) is null)
    {
        return Results.NotFound();
    }
    // Only Agent and Model are checked for blanks, alongside the engineer match. A null append
    // gives 503.
    if (snapshot.EngineerId != engineerId || string.IsNullOrWhiteSpace(snapshot.Agent) || string.IsNullOrWhiteSpace(snapshot.Model))
    {
        return Results.BadRequest(new HttpValidationProblemDetails(new Dictionary<string, string[]>
        {
            ["snapshot"] = ["An engineer, conversation agent, director, and session tool are required."]
        }));
    }
    return await telemetry.AppendAsync(snapshot, cancellationToken) is { } recorded
        ? Results.Ok(recorded)
        : Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
});
api.MapGet("/engineers/{engineerId:guid}/working-session", async (Guid engineerId, IEngineerRegistry registry, IWorkingSessionStore store, CancellationToken cancellationToken) =>
    await registry.GetAsync(engineerId, cancellationToken) is null
        ? Results.NotFound()
        : Results.Ok(await store.GetAsync(engineerId, cancellationToken)));
// The route mismatch is checked before the engineer lookup. The engineer must then be active, or
// the result is 404.
api.MapPut("/engineers/{engineerId:guid}/working-session", async (Guid engineerId, EngineerWorkingSession session, IEngineerRegistry registry, IWorkingSessionStore store, CancellationToken cancellationToken) =>
{
    if (session.EngineerId != engineerId)
    {
        return Results.BadRequest(new HttpValidationProblemDetails(new Dictionary<string, string[]>
        {
            ["session"] = ["The Engineer route must match the submitted identifier."]
        }));
    }
    if (await registry.GetAsync(engineerId, cancellationToken) is not { Status: AssignmentStatus.Active })
    {
        return Results.NotFound();
    }
    return Results.Ok(await store.UpsertAsync(session, cancellationToken));
});
// A new projection provider is built per request and summarises projects from the current
// organization record.
api.MapGet("/customer/projects", async (IOrganizationRegistry registry, IEngineerRegistry engineers, IMissionStore missions, CancellationToken cancellationToken) =>
    Results.Ok(new CustomerPortalProjectionProvider(registry, engineers, missions).GetProjectSummaries(await registry.GetAsync(cancellationToken))));

// Starts the server and blocks until shutdown. Every registration and route above must already be
// in place.
await app.RunAsync();

public partial class Program
{
}
