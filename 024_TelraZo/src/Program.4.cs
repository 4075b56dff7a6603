using System.Security.Cryptography;
using System.Security.Authentication;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using TelraZo;
using Forge.NodeRegistry.Sqlite;
using Forge.OrganizationRegistry.Abstractions;
using Forge.EngineerRegistry.Abstractions;
using Forge.EngineerRegistry.Sqlite;
using Forge.CustomerPortal.Abstractions;
using Forge.Messaging.Abstractions;
using Forge.NodeRegistry.Abstractions;
using Forge.Operations.Abstractions;
using Forge.Registries.Sqlite;
using Forge.Onboarding;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.IdentityModel.Tokens;
using Serilog;

var builder = WebApplication.CreateBuilder(args);
var options = builder.Configuration.GetSection("Anvil").Get<AnvilOptions>() ?? new AnvilOptions();
// The "D" format is lower-cased so the same organisation always maps to the same storage folders
// and configuration value.
var organizationId = options.OrganizationId.ToString("D").ToLowerInvariant();
var paths = OrganizationAnvilPaths.ForOrganization(organizationId);
builder.Configuration["Anvil:OrganizationId"] = organizationId;
builder.Configuration["Anvil:HammerTrustDatabasePath"] = paths.HammerTrustDatabasePath;
builder.Configuration["Anvil:OperationsDatabasePath"] = paths.OperationsDatabasePath;
builder.Configuration["Anvil:EngineerRegistryDatabasePath"] = paths.EngineerRegistryDatabasePath;
builder.Configuration["Anvil:IdentityStorePath"] = paths.IdentityStorePath;
builder.Configuration["Anvil:UserAccessDatabasePath"] = paths.UserAccessDatabasePath;
// Options are bound a second time so they pick up the per-organisation database paths written into
// configuration just above.
options = builder.Configuration.GetSection("Anvil").Get<AnvilOptions>() ?? new AnvilOptions();
// The server listens on all interfaces, and only over HTTPS, on the configured port.
builder.Services.Configure<KestrelServerOptions>(server => server.ListenAnyIP(options.HttpsPort, listen => listen.UseHttps()));
builder.Host.UseWindowsService();
builder.Services.AddSingleton(options);
builder.Host.UseSerilog((_, configuration) => configuration.Enrich.FromLogContext().MinimumLevel.Information().WriteTo.Console().WriteTo.File(paths.LogPath, rollingInterval: RollingInterval.Day));
builder.Services.AddHealthChecks();
builder.Services.AddSingleton(_ => PkiPaths.ForOrganization(options.OrganizationId.ToString("D").ToLowerInvariant()));
builder.Services.AddSingleton(sp => new CertificateAuthority(sp.GetRequiredService<PkiPaths>()));
builder.Services.AddSingleton(sp => new AnvilCertificateLifecycle(options, sp.GetRequiredService<PkiPaths>(), sp.GetRequiredService<CertificateAuthority>()));
builder.Services.AddSingleton(sp => new AnvilReplicationStore(sp.GetRequiredService<PkiPaths>().DatabasePath));
builder.Services.AddSingleton(_ => new HammerTrustStore(options.HammerTrustDatabasePath));
builder.Services.AddSingleton<ISparkRegistry>(_ => new SqliteSparkRegistry(paths.SparkRegistryDatabasePath));
builder.Services.AddSingleton(sp => new PlatformVendorRegistry(Path.Combine(sp.GetRequiredService<PkiPaths>().Root, "platform-vendor-registry.json")));
builder.Services.AddSingleton<IOrganizationRegistry>(_ => new Forge.OrganizationRegistry.Sqlite.SqliteOrganizationRegistry(paths.OrganizationRegistryDatabasePath));
builder.Services.AddSingleton<IEngineerRegistry>(_ => new SqliteEngineerRegistry(paths.EngineerRegistryDatabasePath));
builder.Services.AddSingleton<Forge.Onboarding.Abstractions.IOnboardingStore>(_ => new Forge.Onboarding.Sqlite.SqliteOnboardingStore(paths.OnboardingDatabasePath));
builder.Services.AddSingleton<Forge.CustomerPortal.Sqlite.SqliteCustomerBillingStore>(_ => new Forge.CustomerPortal.Sqlite.SqliteCustomerBillingStore(paths.CustomerPortalDatabasePath));
builder.Services.AddSingleton<Forge.Licensing.Abstractions.ILicenseRegistry>(_ => new Forge.Licensing.Sqlite.SqliteLicenseRegistry(paths.LicenseRegistryDatabasePath));
builder.Services.AddSingleton<AnvilCustomerPortalRegistrationStore>();
builder.Services.AddSingleton(_ => new AnvilOperationsStore(options.OperationsDatabasePath));
builder.Services.AddSingleton<IEngineeringOperationsStore>(sp => sp.GetRequiredService<AnvilOperationsStore>());
builder.Services.AddSingleton(_ => new AnvilAttachmentStore(paths.AttachmentRepositoryPath));
builder.Services.AddSingleton<IEngineeringChatMessageStore>(sp => sp.GetRequiredService<AnvilOperationsStore>());
builder.Services.AddSingleton(sp => new AnvilCentralDataMigration(paths.OperationsDatabasePath, sp.GetRequiredService<IEngineeringOperationsStore>(), sp.GetRequiredService<ILoggerFactory>().CreateLogger<AnvilCentralDataMigration>()));
builder.Services.AddSingleton(sp => new AnvilBillingStore(paths.OperationsDatabasePath));
builder.Services.AddSingleton(sp => new AnvilIdentityStore(options));
builder.Services.AddSingleton(_ => new AnvilUserAccessStore(paths.UserAccessDatabasePath));
builder.Services.AddSingleton(sp => new SparkExecutionBroker(
    sp.GetRequiredService<ISparkRegistry>(),
    sp.GetRequiredService<ILoggerFactory>().CreateLogger<SparkExecutionBroker>()));
var signingKey = AnvilIssuerKey.Load(options, paths);
builder.Services.AddSingleton<SecurityKey>(signingKey);
builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer(jwt =>
{
    jwt.RequireHttpsMetadata = true;
    jwt.TokenValidationParameters = new TokenValidationParameters
    {
        ValidateIssuer = true,
        ValidIssuer = options.Issuer,
        ValidateAudience = true,
        ValidAudience = options.Audience,
        ValidateIssuerSigningKey = true,
        IssuerSigningKey = signingKey,
        ValidateLifetime = true,
        ClockSkew = TimeSpan.FromMinutes(2)
    };
});
// Each AddAuthorization call adds to the same policy set, so these three policies exist side by
// side.
builder.Services.AddAuthorization(security => security.AddPolicy("DirectorMutation",
    policy => policy.RequireRole("EngineeringDirector", "Administrator", "HammerDevice")));
builder.Services.AddAuthorization(security => security.AddPolicy("HammerMachine", policy => policy.RequireRole("HammerDevice")));
// This policy needs both the HammerDevice role and the trusted-Hammer requirement, which the
// handler registered below evaluates.
builder.Services.AddAuthorization(security => security.AddPolicy("TrustedOnboardingClient",
    policy => policy.RequireRole("HammerDevice")
        .AddRequirements(new Forge.Onboarding.TrustedHammerRequirement())));
builder.Services.AddSingleton<Microsoft.AspNetCore.Authorization.IAuthorizationHandler, Forge.Onboarding.TrustedHammerAuthorizationHandler>();
builder.Services.AddSingleton(_ => new EngineerRepositoryRouter(paths.Root));
builder.Services.AddSingleton(sp => new ProductAttestationStore(Path.Combine(paths.Root, "product-attestations.json"),
    sp.GetRequiredService<ILoggerFactory>().CreateLogger<ProductAttestationStore>()));
builder.Services.AddSingleton(sp => new ProductUpdateService(
    Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..")),
    sp.GetRequiredService<ProductAttestationStore>(),
    sp.GetRequiredService<EngineerRepositoryRouter>()));
// Each caller gets 240 requests per one-minute window. Callers are keyed by their user id, then by
// remote IP, and otherwise share one "unknown" bucket. With QueueLimit 0, any request over the
// limit is rejected at once rather than held.
builder.Services.AddRateLimiter(limits => limits.AddPolicy("anvil-user", context => System.Threading.RateLimiting.RateLimitPartition.GetFixedWindowLimiter(
    context.User.FindFirstValue(ClaimTypes.NameIdentifier) ?? context.Connection.RemoteIpAddress?.ToString() ?? "unknown",
    _ => new System.Threading.RateLimiting.FixedWindowRateLimiterOptions
    {
        PermitLimit = 240,
        Window = TimeSpan.FromMinutes(1),
        QueueLimit = 0
    })));
builder.Services.AddSignalR(hub =>
{
    hub.EnableDetailedErrors = false;
    // Each SignalR client may run at most four hub invocations at the same time.
    hub.MaximumParallelInvocationsPerClient = 4;
});
builder.WebHost.ConfigureKestrel(server =>
{
    server.ConfigureHttpsDefaults(https =>
    {
        https.ClientCertificateMode = ClientCertificateMode.NoCertificate;
        // TLS 1.2 and 1.3 are the only protocols allowed. Clients never present certificates;
        // identity comes from bearer tokens.
        https.SslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13;
    });
});

var app = builder.Build();
// The administrator account is ensured before the app starts serving, so it exists before the
// first sign-in.
new AnvilIdentityManager(app.Services.GetRequiredService<AnvilIdentityStore>(), options, PkiPaths.ForOrganization(organizationId),
    app.Services.GetRequiredService<ILoggerFactory>().CreateLogger<AnvilIdentityManager>()).EnsureAdministrator();
// Data migration runs in the background and is not awaited. Requests can arrive before it has
// finished.
Task.Run(() => app.Services.GetRequiredService<AnvilCentralDataMigration>().MigrateIfNeeded());
// Certificate renewal starts only once the host reports that it has started.
app.Lifetime.ApplicationStarted.Register(() => app.Services.GetRequiredService<AnvilCertificateLifecycle>().StartAutomaticRenewal());
app.Use(async (context, next) =>
{
    // Access to an engineer is checked only when all of these hold: the caller is authenticated,
    // the caller's id parses as a GUID, the caller is not the configured director, and the route
    // carries a GUID engineerId. If any of these fails, the request passes through unchecked here.
    if (context.User.Identity?.IsAuthenticated == true &&
        Guid.TryParse(context.User.FindFirstValue(ClaimTypes.NameIdentifier), out var directorId) &&
        directorId != options.DirectorId &&
        Guid.TryParse(context.Request.RouteValues["engineerId"]?.ToString(), out var engineerId))
    {
        var accessStore = context.RequestServices.GetRequiredService<AnvilUserAccessStore>();
        var allowed = await accessStore.CanAccessEngineerAsync(directorId, engineerId, context.RequestAborted);
        if (!allowed)
        {
            // A denied request ends here, and the endpoint never runs.
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            await context.Response.WriteAsJsonAsync(new { message = "This Anvil user is not authorized to interact with that Product Engineer." }, context.RequestAborted);
            return;
        }
    }
    await next();
});
app.MapHealthChecks("/healthz").AllowAnonymous();
app.MapGet("/", () => Results.Ok(new
{
    status = "ready",
    product = "TelraZo",
    organization = options.OrganizationId,
    storage = "SQLite"
}));
app.MapPost("/auth/token", async (TokenRequest request, SecurityKey key, AnvilIdentityStore identities, CancellationToken ct) =>
{
    // A missing username becomes an empty string, so the lookup finds no account instead of
    // throwing.
    var account = await identities.FindByEmailAsync(request.Username ?? string.Empty, ct);
    // All of these lead to the same 401, so the response does not reveal which check failed: an
    // unknown account, a disabled account, an account from another organisation, or a wrong
    // password.
    if (account is not { Enabled: true } || account.OrganizationId != options.OrganizationId ||
        !PasswordVerifier.Verify(request.Password ?? string.Empty, account.PasswordHash))
        return Results.Unauthorized();
    return Results.Ok(TokenFactory(key, options, issuer, account.DirectorId, account.DisplayName, account.Email, null, "Administrator"));
});
app.MapPost("/auth/pair-hammer", async (PairHammerRequest request, SecurityKey key, HammerTrustStore trust, AnvilIdentityStore identities, CancellationToken ct) =>
{
    if (request.HammerId == Guid.Empty || string.IsNullOrWhiteSpace(request.PairingCode) ||
        string.IsNullOrWhiteSpace(request.Name) || string.IsNullOrWhiteSpace(request.MachineName))
        return Results.BadRequest(new { message = "Pairing code and Hammer workstation identity are required." });
    // The pairing code is trimmed and upper-cased before hashing, so spacing and letter case do
    // not matter. Only the hash is compared, and the invitation is used up by this call.
    var invitation = await trust.ConsumeInvitationAsync(HashSecret(request.PairingCode.Trim().ToUpperInvariant()), DateTimeOffset.UtcNow, ct);
    if (invitation is null || invitation.OrganizationId != options.OrganizationId)
        return Results.BadRequest(new { message = "The Hammer pairing code is invalid, expired, or already used." });
    // 48 random bytes give a 64-character base64url device credential. Only its hash is stored, so
    // this response is the only place it appears in clear.
    var credential = Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(48));
    var pairedAt = DateTimeOffset.UtcNow;
    // The paired Hammer belongs to the director who issued the invitation, not to the configured
    // director.
    var hammer = new TrustedHammer(request.HammerId, options.OrganizationId, invitation.DirectorId,
        request.Name.Trim(), request.MachineName.Trim(), pairedAt, pairedAt, false);
    await trust.TrustAsync(hammer, HashSecret(credential), ct);
    var account = await identities.FindByIdAsync(invitation.DirectorId, ct);
    if (account is not { Enabled: true }) return Results.Unauthorized();
    var token = TokenFactory(key, options, issuer, account.DirectorId, account.DisplayName, account.Email,
        hammer.HammerId, "HammerDevice");
    return Results.Ok(new PairHammerResponse(hammer, credential, token));
});
app.MapPost("/auth/hammer-token", async (TrustedHammerTokenRequest request, SecurityKey key, HammerTrustStore trust,
    AnvilIdentityStore identities, AnvilUserAccessStore users, CancellationToken ct) =>
{
    var hammer = await trust.ValidateAsync(request.HammerId, HashSecret(request.Credential ?? string.Empty), DateTimeOffset.UtcNow, ct);
    if (hammer is null || hammer.OrganizationId != options.OrganizationId) return Results.Unauthorized();
    // A device credential alone never yields a token. A token is issued only when an invited
    // user's id and credential are also valid for this Hammer.
    if (request.UserId is { } userId && !string.IsNullOrWhiteSpace(request.UserCredential))
    {
        // The user credential is checked against this specific Hammer, so it cannot be used from
        // another workstation.
        var user = await users.ValidateAsync(userId, hammer.HammerId, HashSecret(request.UserCredential), DateTimeOffset.UtcNow, ct);
        return user is null || user.OrganizationId != options.OrganizationId ? Results.Unauthorized()
            : Results.Ok(TokenFactory(key, options, issuer, user.UserId, user.DisplayName, user.Email, hammer.HammerId, user.Role));
    }
    return Results.Json(new { message = "This trusted Hammer requires an invited Anvil user identity." }, statusCode: StatusCodes.Status401Unauthorized);
});
app.MapPost("/auth/redeem-user-invitation", async (RedeemAnvilUserInvitationRequest request, SecurityKey key, HammerTrustStore trust, AnvilUserAccessStore users, CancellationToken ct) =>
{
    if (request.HammerId == Guid.Empty) return Results.BadRequest(new { message = "Hammer workstation identity is required." });
    TrustedHammer? hammer = null;
    // A device credential means the Hammer is already trusted and must validate. Without one, the
    // id must be new and must come with a name and machine name. All of these checks run before
    // the invitation is touched, so a rejected request leaves the invitation unused.
    if (!string.IsNullOrWhiteSpace(request.DeviceCredential))
    {
        hammer = await trust.ValidateAsync(request.HammerId, HashSecret(request.DeviceCredential), DateTimeOffset.UtcNow, ct);
        if (hammer is null || hammer.OrganizationId != options.OrganizationId) return Results.Unauthorized();
    }
    else if (await trust.FindAsync(request.HammerId, ct) is not null)
    {
        return Results.Conflict(new { message = "This Hammer identity already exists. Reopen Hammer and try the invitation again." });
    }
    else if (string.IsNullOrWhiteSpace(request.Name) || string.IsNullOrWhiteSpace(request.MachineName))
    {
        return Results.BadRequest(new { message = "Hammer workstation name and machine identity are required for first connection. The invitation was not consumed." });
    }
    var invitationCode = request.InvitationCode ?? string.Empty;
    // The code is first tried exactly as sent. Only if that fails, and normalising would change
    // it, is the trimmed upper-case form tried. Every lookup consumes a matching invitation.
    var invitation = await users.ConsumeInvitationAsync(HashSecret(invitationCode), DateTimeOffset.UtcNow, ct);
    if (invitation is null && invitationCode != invitationCode.Trim().ToUpperInvariant())
        invitation = await users.ConsumeInvitationAsync(HashSecret(invitationCode.Trim().ToUpperInvariant()), DateTimeOffset.UtcNow, ct);
    if (invitation is null || invitation.OrganizationId != options.OrganizationId) return Results.BadRequest(new { message = "This user invitation is invalid, expired, or already used." });
    var user = await users.FindUserAsync(invitation.UserId, ct);
    if (user is null || !user.Enabled) return Results.Unauthorized();
    string? deviceCredential = null;
    if (hammer is null)
    {
        // Only a first-time Hammer receives a new device credential. For a Hammer that is already
        // trusted, deviceCredential stays null in the response.
        deviceCredential = Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(48));
        var trustedAt = DateTimeOffset.UtcNow;
        // A Hammer trusted through a user invitation is owned by the configured director.
        hammer = new TrustedHammer(request.HammerId, options.OrganizationId, options.DirectorId, request.Name.Trim(),
            request.MachineName.Trim(), trustedAt, trustedAt, false);
        await trust.TrustAsync(hammer, HashSecret(deviceCredential), ct);
    }
    // A fresh user credential is issued for every redemption and is bound to this user, Hammer and
    // organisation.
    var credential = Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(48));
    await users.ActivateAsync(new AnvilUserCredential(user.UserId, hammer.HammerId, options.OrganizationId, HashSecret(credential),
        DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, false), ct);
    var token = TokenFactory(key, options, issuer, user.UserId, user.DisplayName, user.Email, hammer.HammerId, user.Role);
    return Results.Ok(new RedeemAnvilUserInvitationResponse(user.UserId, user.DisplayName, user.Email, credential, hammer.HammerId, deviceCredential, token));
}).AllowAnonymous().RequireRateLimiting("anvil-user");

app.MapGet("/spark/products/{sparkId:guid}/attachments/{attachmentId:guid}/content", AttachmentContentAsync);
app.MapGet("/info", Info).RequireAuthorization();
app.MapPost("/auth/invitations", async (CreateSparkInvitationRequest request, ClaimsPrincipal user, ISparkRegistry registry, CancellationToken ct) =>
{
    // The invitation lasts between 5 minutes and 1440 minutes (one day); values outside that range
    // are clamped. The 24 random bytes give a 32-character code.
    var minutes = Math.Clamp(request.ValidForMinutes, 5, 1440);
    var code = Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(24));
    var invitation = new SparkEnrollmentInvitation(Guid.NewGuid(), options.OrganizationId, HashSecret(code),
        user.FindFirstValue(ClaimTypes.NameIdentifier) ?? "director", DateTimeOffset.UtcNow,
        DateTimeOffset.UtcNow.AddMinutes(minutes));
    await registry.CreateInvitationAsync(invitation, ct);
    return Results.Ok(new CreateSparkInvitationResponse(invitation.InvitationId, code, invitation.ExpiresAt));
}).RequireAuthorization("DirectorMutation");

app.MapGet("/sparks", async (ISparkRegistry registry, CancellationToken ct) =>
    Results.Ok(await registry.GetSparksAsync(options.OrganizationId, ct))).RequireAuthorization();

app.MapPost("/sparks/create", async (CreateSparkRequest request, ClaimsPrincipal user, ISparkRegistry registry, CancellationToken ct) =>
{
    if (string.IsNullOrWhiteSpace(request.Name)) return Results.BadRequest(new { message = "Give the Spark a friendly name." });
    // Only an absolute https address is accepted. This address is written into the key file the
    // Spark installs.
    if (!Uri.TryCreate(request.AnvilUrl, UriKind.Absolute, out var anvilUri) || anvilUri.Scheme != Uri.UriSchemeHttps)
        return Results.BadRequest(new { message = "The Anvil connection address must be an HTTPS address reachable by the Spark." });
    var now = DateTimeOffset.UtcNow;
    // An enrollment key file lasts between 5 minutes and 10080 minutes (seven days).
    var expiresAt = now.AddMinutes(Math.Clamp(request.ValidForMinutes, 5, 10080));
    var code = Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(24));
    var invitation = new SparkEnrollmentInvitation(Guid.NewGuid(), options.OrganizationId, HashSecret(code),
        user.FindFirstValue(ClaimTypes.NameIdentifier) ?? "administrator", now, expiresAt);
    await registry.CreateInvitationAsync(invitation, ct);
    // The Spark id is derived from the invitation id, so the same invitation always maps to the
    // same Spark.
    var spark = new SparkRegistration(DeterministicSparkId(invitation.InvitationId), options.OrganizationId,
        request.Name.Trim(), "Awaiting installation", "Not enrolled", [], [], SparkEnrollmentState.Pending,
        now, null, null, false, [], "Not connected", options.HttpsPort, "Outbound TLS", null,
        null, "", "FullMachineServiceIdentity", null);
    // The Spark is recorded as pending, with no credential hash, until it enrolls.
    await registry.UpsertPendingAsync(spark, string.Empty, ct);
    // With no certificate available, the fingerprint is empty.
    var anvilFingerprint = certificate?.GetCertHashString(HashAlgorithmName.SHA256) ?? string.Empty;
    // Version 2 of the key file carries only scheme, host and port of the Anvil address; the path
    // and query are dropped.
    var file = new SparkKeyFileToken(2, anvilUri.GetLeftPart(UriPartial.Authority), options.OrganizationId,
        spark.SparkId, spark.Name, code, anvilFingerprint, expiresAt);
    var credential = Base64UrlEncoder.Encode(JsonSerializer.SerializeToUtf8Bytes(file));
    // Every character that is not a letter or digit becomes a dash, and dashes at either end are
    // trimmed. For example, "Build Box #1" becomes "Build-Box--1". A name made only of symbols
    // leaves just the extension.
    var sanitizedName = new string(spark.Name.Select(character => char.IsLetterOrDigit(character) ? character : '-').ToArray()).Trim('-');
    return Results.Ok(new CreateSparkResponse(spark, sanitizedName + ".forge-spark", "forge-spark:" + credential, expiresAt));
}).RequireAuthorization("DirectorMutation");
app.MapPost("/sparks/{sparkId:guid}/revoke", async (Guid sparkId, ClaimsPrincipal user, ISparkRegistry registry, SparkExecutionBroker broker, CancellationToken ct) =>
{
    var administratorName = user.Identity?.Name ?? "Anvil Administrator";
    var spark = await registry.RevokeAsync(sparkId, administratorName, DateTimeOffset.UtcNow, ct);
    // A null result, or a Spark from another organisation, gives 404. The broker is told about the
    // revocation only after the registry has recorded it.
    if (spark?.OrganizationId != options.OrganizationId) return Results.NotFound();
    broker.Revoked(sparkId);
    return Results.Ok(spark);
}).RequireAuthorization("DirectorMutation");
app.MapGet("/users", async (AnvilUserAccessStore users, CancellationToken ct) =>
{
    var result = new List<AnvilUserView>();
    foreach (var account in await users.GetUsersAsync(options.OrganizationId, ct))
        result.Add(new AnvilUserView(account, (await users.GetEngineerGrantsAsync(account.UserId, ct)).ToArray()));
    return Results.Ok(result);
}).RequireAuthorization("DirectorMutation");
app.MapPut("/users/{userId:guid}", async (Guid userId, UpsertAnvilUserRequest request, AnvilUserAccessStore users, CancellationToken ct) =>
{
    if (string.IsNullOrWhiteSpace(request.DisplayName) || string.IsNullOrWhiteSpace(request.Email))
        return Results.BadRequest(new { message = "User name and email are required." });
    var current = await users.FindUserAsync(userId, ct);
    // Any role other than "Administrator", matched without regard to case, is stored as
    // EngineeringDirector. The cost rate is floored at zero, and the currency defaults to USD.
    var account = new AnvilUserAccount(userId, options.OrganizationId, request.DisplayName.Trim(), request.Email.Trim(),
        request.Role.Equals("Administrator", StringComparison.OrdinalIgnoreCase) ? "Administrator" : "EngineeringDirector",
        request.Enabled, current?.CreatedAt ?? DateTimeOffset.UtcNow, Math.Max(0m, request.HumanCostRate),
        string.IsNullOrWhiteSpace(request.RateCurrency) ? "USD" : request.RateCurrency.Trim().ToUpperInvariant(),
        request.RateEffectiveAt ?? current?.RateEffectiveAt ?? DateTimeOffset.UtcNow);
    await users.UpsertUserAsync(account, request.EngineerIds ?? [], ct);
    // The response lists each engineer id once, even if the request repeated it.
    return Results.Ok(new AnvilUserView(account, (request.EngineerIds ?? []).Distinct().ToArray()));
}).RequireAuthorization("DirectorMutation");
app.MapPost("/users/{userId:guid}/invitation", async (Guid userId, CreateAnvilUserInvitationRequest request, AnvilUserAccessStore users, CancellationToken ct) =>
{
    var account = await users.FindUserAsync(userId, ct);
    if (account is null || account.OrganizationId != options.OrganizationId || !account.Enabled) return Results.NotFound();
    // The raw code leaves the server only inside the key file. The store keeps just its hash.
    var rawCode = Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(32));
    var now = DateTimeOffset.UtcNow;
    // User invitations expire 24 hours after they are created.
    var expires = now.AddHours(24);
    await users.CreateInvitationAsync(new AnvilUserInvitation(Guid.NewGuid(), options.OrganizationId, userId, HashSecret(rawCode), now, expires), ct);
    if (!Uri.TryCreate(request.AnvilUrl, UriKind.Absolute, out var address) || address.Scheme != Uri.UriSchemeHttps)
        return Results.BadRequest(new { message = "A reachable HTTPS Anvil address is required." });
    // Only scheme, host and port of the given address go into the invitation file.
    var anvilUrl = address.GetLeftPart(UriPartial.Authority);
    var fingerprint = certificate?.GetCertHashString(HashAlgorithmName.SHA256) ?? string.Empty;
    var file = new HammerUserKeyFileToken(1, anvilUrl, options.OrganizationId, rawCode, fingerprint, expires);
    var credential = "forge-user:" + Base64UrlEncoder.Encode(JsonSerializer.SerializeToUtf8Bytes(file));
    var sanitizedName = new string(account.DisplayName.Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray()).Trim('-');
    return Results.Ok(new CreateAnvilUserInvitationResponse(sanitizedName + ".forge-invite", credential, expires));
}).RequireAuthorization("DirectorMutation");
app.MapGet("/products/{engineerId:guid}", async (Guid engineerId, SparkExecutionBroker broker, IEngineerRegistry engineers, OperatorBindingEditor operatorBindings, CancellationToken ct) =>
{
    // An engineer outside this organisation, or owned by another director, is reported as 404
    // rather than 403.
    var engineer = await GetEngineerAsync(engineerId, options, engineers, ct);
    if (engineer is null) return Results.NotFound();
    try
    {
        var products = await broker.ListProductsAsync(engineerId, ct);
        var configuration = operatorBindings.Refresh(engineer, products.Select(product => product.Id).ToArray());
        var assignments = operatorBindings.Load(engineer, products.Select(product => product.Id).ToArray()).Assignments;
        return Results.Ok(products.Select(product =>
        {
            assignments.TryGetValue(product.Id, out var assignment);
            return product with
            {
                OperatorLedgerEnabled = engineer.ReporterSettings.OperatorLedgerEnabled,
                OperatorIdentity = assignment?.OperatorName,
                OperatorAttestationKeyId = assignment?.KeyId,
                AvailableOperatorIdentities = configuration.Operators
            };
        }).ToArray());
    }
    catch (InvalidOperationException exception) { return Results.Conflict(new { message = exception.Message }); }
    catch (OperationCanceledException) { return Results.StatusCode(StatusCodes.Status504GatewayTimeout); }
}).RequireAuthorization();
app.MapPost("/products/{engineerId:guid}/uploads", async (Guid engineerId, SparkExecutionBroker broker, IEngineerRegistry engineers, CancellationToken ct) =>
{
    var engineer = await GetEngineerAsync(engineerId, options, engineers, ct);
    if (engineer is null) return Results.NotFound();
    try { return Results.Ok(await broker.InitialiseUploadAsync(engineerId, organizationId, ct)); }
    catch (InvalidOperationException exception) { return Results.Conflict(new { message = exception.Message }); }
    catch (OperationCanceledException) { return Results.StatusCode(StatusCodes.Status504GatewayTimeout); }
}).RequireAuthorization();
app.MapPost("/products/{engineerId:guid}/pull", async (Guid engineerId, SparkExecutionBroker broker, IEngineerRegistry engineers, CancellationToken ct) =>
{
    var engineer = await GetEngineerAsync(engineerId, options, engineers, ct);
    if (engineer is null) return Results.NotFound();
    try { return Results.Ok(await broker.InitialiseDownloadAsync(engineerId, organizationId, engineer.ReporterSettings.LastCheckedRevision, ct)); }
    catch (InvalidOperationException exception) { return Results.Conflict(new { message = exception.Message }); }
    catch (OperationCanceledException) { return Results.StatusCode(StatusCodes.Status504GatewayTimeout); }
}).RequireAuthorization();
app.MapGet("/products/{engineerId:guid}/conversation", async (Guid engineerId, ClaimsPrincipal principal, AnvilUserAccessStore users, IEngineerRegistry engineers, IEngineeringChatMessageStore messages, CancellationToken ct) =>
{
    var engineer = await GetEngineerAsync(engineerId, options, engineers, ct);
    if (engineer is null) return Results.NotFound();
    var director = GetDirector(principal);
    // The configured director may reach every engineer. Any other caller needs an explicit grant.
    if (director.Id != options.DirectorId && !await users.CanAccessEngineerAsync(director.Id, engineerId, ct))
        return Results.Forbid();
    var actual = (await messages.ListAsync(engineerId, ct)).ToList();
    var have = new HashSet<Guid>(actual.Select(message => message.MessageId));
    // Legacy history entries are added only when they have a real id that the store does not
    // already hold, so no message appears twice.
    actual.AddRange(engineer.Memory.History
        .Where(legacy => legacy.MessageId != Guid.Empty && !have.Contains(legacy.MessageId))
        .Select(legacy => new EngineeringChatMessageRecord(options.OrganizationId, engineerId, legacy.MessageId,
            legacy.Role == EngineeringChatRole.Director ? EngineeringChatRole.Director : EngineeringChatRole.Engineer,
            legacy.Text, legacy.Timestamp, legacy.KnowledgeUsed)));
    // Messages are sorted by creation time and the first 100 are returned, which are the oldest
    // ones.
    return Results.Ok(actual.OrderBy(message => message.CreatedAt).Take(100));
}).RequireAuthorization();
app.MapPost("/products/{engineerId:guid}/conversation", async (Guid engineerId, ConversationRequest request, ClaimsPrincipal principal, AnvilUserAccessStore users, SparkExecutionBroker broker, IEngineerRegistry engineers, IEngineeringChatMessageStore messages, CancellationToken ct) =>
{
    var engineer = await GetEngineerAsync(engineerId, options, engineers, ct);
    if (engineer is null) return Results.NotFound();
    var director = GetDirector(principal);
    if (director.Id != options.DirectorId && !await users.CanAccessEngineerAsync(director.Id, engineerId, ct))
        return Results.Forbid();
    var text = request.Text?.Trim() ?? string.Empty;
    // After trimming, the text must be between 1 and 4000 characters.
    if (text.Length is < 1 or > 4000) return Results.BadRequest(new { message = "Conversation text is required and must be 4000 characters or fewer." });
    var messageIndex = await messages.AppendAsync(options.OrganizationId, engineerId, request.MessageId,
        EngineeringChatRole.Director, text, request.CreatedAt, ct);
    // The history entry reuses the request's message id only when the append returned index 0.
    // Otherwise it gets a new id.
    var historyMessageId = messageIndex == 0 ? request.MessageId : Guid.NewGuid();
    engineer = await engineers.UpdateMemoryAsync(engineerId,
        history => history.WithAppendedMessage(new EngineeringChatMessage(EngineeringChatRole.Director, text, request.CreatedAt, historyMessageId: historyMessageId)),
        updated => updated.Memory.WithoutPendingDispatch(request.MessageId), ct) ?? engineer;
    try
    {
        var result = await broker.AskEngineerAsync(engineerId, text, ct);
        // The engineer's reply reuses the request id, or gets a new one if the request sent an
        // empty id.
        var engineerMessageId = request.MessageId == Guid.Empty ? Guid.NewGuid() : request.MessageId;
        var engineerIndex = await messages.AppendAsync(options.OrganizationId, engineerId, engineerMessageId,
            EngineeringChatRole.Engineer, result.Answer, DateTimeOffset.UtcNow, ct, result.KnowledgeUsed);
        engineer = await engineers.UpdateMemoryAsync(engineerId,
            history => history.WithAppendedMessage(new EngineeringChatMessage(EngineeringChatRole.Engineer, result.Answer,
                DateTimeOffset.UtcNow, result.KnowledgeUsed,
                engineerIndex == 0 ? engineerMessageId : Guid.NewGuid())),
            ct: ct) ?? engineer;
        return Results.Ok(new LocalConversationResult(result.Answer, result.KnowledgeUsed, result.Memory));
    }
    catch (InvalidOperationException exception)
    {
        // When the Spark cannot answer, the message is queued for a later dispatch. The director's
        // message is already stored in this case.
        engineer = await engineers.UpdateMemoryAsync(engineerId,
            history => history.QueueChatDispatch(request.MessageId),
            ct: ct) ?? engineer;
        return Results.Conflict(new { message = exception.Message });
    }
    catch (OperationCanceledException)
    {
        // A timeout or cancellation queues the message the same way as a failure, then returns
        // 504.
        engineer = await engineers.UpdateMemoryAsync(engineerId,
            history => history.QueueChatDispatch(request.MessageId),
            ct: ct) ?? engineer;
        return Results.StatusCode(StatusCodes.Status504GatewayTimeout);
    }
}).RequireAuthorization();
app.MapPost("/products/{engineerId:guid}/attachments", async (UploadEngineeringAttachmentRequest request, ClaimsPrincipal principal,
    AnvilAttachmentStore attachments, IEngineerRegistry engineers,
    AnvilUserAccessStore users, CancellationToken ct) =>
{
    // The engineer id is taken from the body, not the route, and it is that id the access check
    // and storage below use.
    if (request.EngineerId == Guid.Empty || string.IsNullOrWhiteSpace(request.FileName) || string.IsNullOrWhiteSpace(request.ContentBase64))
        return Results.BadRequest(new { message = "Engineer, file name, and file content are required." });
    var engineer = await GetEngineerAsync(request.EngineerId, options, engineers, ct);
    if (engineer is null) return Results.NotFound();
    var directorIdentity = GetDirector(principal);
    if (directorIdentity.Id != options.DirectorId && !await users.CanAccessEngineerAsync(directorIdentity.Id, request.EngineerId, ct))
        return Results.Forbid();
    try
    {
        var saved = await attachments.SaveAsync(options.OrganizationId, request, directorIdentity.Name, ct);
        return Results.Ok(saved);
    }
    catch (FormatException) { return Results.BadRequest(new { message = "The attachment content is not valid Base64 data." }); }
    catch (InvalidDataException exception) { return Results.BadRequest(new { message = exception.Message }); }
}).RequireAuthorization();

app.MapPost("/products/{engineerId:guid}/sync", async (Guid engineerId, SyncProductRequest request, SparkExecutionBroker broker, IEngineerRegistry engineers, CancellationToken ct) =>
{
    var engineer = await GetEngineerAsync(engineerId, options, engineers, ct);
    if (engineer is null) return Results.NotFound();
    try { return Results.Ok(await broker.SynchroniseAsync(engineerId, organizationId, request.AutoApplyEngineeringPreferences, ct)); }
    catch (InvalidOperationException exception) { return Results.Conflict(new { message = exception.Message }); }
    catch (OperationCanceledException) { return Results.StatusCode(StatusCodes.Status504GatewayTimeout); }
}).RequireAuthorization();
app.MapPost("/products/{engineerId:guid}/cancel", async (Guid engineerId, SparkExecutionBroker broker, IEngineerRegistry engineers, CancellationToken ct) =>
{
    var engineer = await GetEngineerAsync(engineerId, options, engineers, ct);
    if (engineer is null) return Results.NotFound();
    try { return Results.Ok(await broker.CancelActiveCommandAsync(engineerId, ct)); }
    catch (InvalidOperationException exception) { return Results.Conflict(new { message = exception.Message }); }
}).RequireAuthorization();
app.MapGet("/products/{engineerId:guid}/operator-bindings", async (Guid engineerId, SparkExecutionBroker broker, IEngineerRegistry engineers, OperatorBindingEditor operatorBindings, CancellationToken ct) =>
{
    var engineer = await GetEngineerAsync(engineerId, options, engineers, ct);
    if (engineer is null) return Results.NotFound();
    try
    {
        var products = await broker.ListProductsAsync(engineerId, ct);
        return Results.Ok(operatorBindings.Refresh(engineer, products.Select(product => product.Id).ToArray()));
    }
    catch (InvalidOperationException exception) { return Results.Conflict(new { message = exception.Message }); }
    catch (OperationCanceledException) { return Results.StatusCode(StatusCodes.Status504GatewayTimeout); }
}).RequireAuthorization();
app.MapPost("/products/{engineerId:guid}/operator-bindings", async (Guid engineerId, SaveProductOperatorBindingRequest request, SparkExecutionBroker broker, IEngineerRegistry engineers, OperatorBindingEditor operatorBindings, CancellationToken ct) =>
{
    var engineer = await GetEngineerAsync(engineerId, options, engineers, ct);
    if (engineer is null) return Results.NotFound();
    try
    {
        var productIds = (await broker.ListProductsAsync(engineerId, ct)).Select(product => product.Id).ToArray();
        return Results.Ok(await operatorBindings.SaveAsync(engineerId, request, productIds, ct));
    }
    catch (InvalidOperationException exception) { return Results.Conflict(new { message = exception.Message }); }
    catch (OperationCanceledException) { return Results.StatusCode(StatusCodes.Status504GatewayTimeout); }
}).RequireAuthorization("DirectorMutation");
app.MapPost("/products/{engineerId:guid}/administration", async (Guid engineerId, SaveProductAdministrationRequest request, SparkExecutionBroker broker, IEngineerRegistry engineers, OperatorBindingEditor operatorBindings, ProductAttestationStore attestations, CancellationToken ct) =>
{
    var engineer = await GetEngineerAsync(engineerId, options, engineers, ct);
    if (engineer is null) return Results.NotFound();
    try
    {
        var productIds = (await broker.ListProductsAsync(engineerId, ct)).Select(product => product.Id).ToArray();
        await attestations.SaveOptionsAsync(engineerId, request.Options ?? attestations.Load(engineerId), ct);
        var configuration = await operatorBindings.SaveAsync(engineerId, new SaveProductOperatorBindingRequest(
            request.OperatorIdentity, request.HumanCostRate, request.RateCurrency, request.RateEffectiveAt,
            request.CredentialPassword), productIds, ct);
        await attestations.TryMigrateAsync(engineerId, request.OperatorIdentity, ct);
        return Results.Ok(configuration);
    }
    catch (InvalidOperationException exception) { return Results.Conflict(new { message = exception.Message }); }
    catch (OperationCanceledException) { return Results.StatusCode(StatusCodes.Status504GatewayTimeout); }
}).RequireAuthorization("DirectorMutation");
app.MapPost("/products/{engineerId:guid}/apply-update", async (Guid engineerId, ApplyProductUpdateRequest request, ClaimsPrincipal user, SparkExecutionBroker broker, IEngineerRegistry engineers, CancellationToken ct) =>
{
    var engineer = await GetEngineerAsync(engineerId, options, engineers, ct);
    if (engineer is null) return Results.NotFound();
    try { return Results.Ok(await broker.ApplyUpdateAsync(engineerId, request.ProductId, request.ProductName, organizationId, user.Identity?.Name ?? "Anvil Director", ct)); }
    catch (InvalidOperationException exception) { return Results.Conflict(new { message = exception.Message }); }
    catch (OperationCanceledException) { return Results.StatusCode(StatusCodes.Status504GatewayTimeout); }
}).RequireAuthorization("DirectorMutation");
app.MapPost("/products/{engineerId:guid}/restore-update", async (Guid engineerId, RestoreProductUpdateRequest request, ClaimsPrincipal user, SparkExecutionBroker broker, IEngineerRegistry engineers, CancellationToken ct) =>
{
    var engineer = await GetEngineerAsync(engineerId, options, engineers, ct);
    if (engineer is null) return Results.NotFound();
    // BackupId is dereferenced without a null check, so a request that leaves it out fails at this
    // line.
    try { return Results.Ok(await broker.RestoreUpdateAsync(engineerId, request.ProductId, request.ProductName, organizationId, request.BackupId!.Value, user.Identity?.Name ?? "Anvil Director", ct)); }
    catch (InvalidOperationException exception) { return Results.Conflict(new { message = exception.Message }); }
    catch (OperationCanceledException) { return Results.StatusCode(StatusCodes.Status504GatewayTimeout); }
}).RequireAuthorization("DirectorMutation");

app.MapPost("/spark/sparks/{sparkId:guid}/execute", async (Guid sparkId, SparkExecutionRequest request, SparkExecutionBroker broker, CancellationToken ct) =>
{
    // The Spark id in the route and body must match, and the organisation must be this one.
    if (request.SparkId != sparkId || request.OrganizationId != options.OrganizationId) return Results.BadRequest(new { message = "Spark or organization identity mismatch." });
    try { return Results.Ok(await broker.ExecuteAsync(request, ct)); }
    catch (InvalidOperationException exception) { return Results.Conflict(new { message = exception.Message }); }
    catch (OperationCanceledException) { return Results.StatusCode(StatusCodes.Status504GatewayTimeout); }
}).RequireAuthorization("TrustedOnboardingClient");

async Task<IResult> AttachmentContentAsync(Guid attachmentId, Guid sparkId, HttpContext context, ISparkRegistry sparks, AnvilAttachmentStore attachments, CancellationToken ct)
{
    // Spark requests authenticate with a credential header instead of a bearer token. A successful
    // check also records a heartbeat.
    var credential = context.Request.Headers["X-Forge-Spark-Credential"].ToString();
    if (sparkId == Guid.Empty || string.IsNullOrWhiteSpace(credential) ||
        !await sparks.RecordHeartbeatAsync(sparkId, HashSecret(credential), DateTimeOffset.UtcNow, ct))
        return Results.Unauthorized();
    var spark = await sparks.GetSparkAsync(sparkId, ct);
    var record = await attachments.FindAsync(options.OrganizationId, attachmentId, ct);
    var path = attachments.ContentPath(options.OrganizationId, attachmentId);
    // The Spark must belong to this organisation, and both the attachment record and its file on
    // disk must exist.
    if (spark is null || spark.OrganizationId != options.OrganizationId || record is null || !File.Exists(path))
        return Results.NotFound();
    context.Response.Headers["X-Forge-Attachment-Sha256"] = record.Sha256;
    // The file name is percent-escaped so that any character can be carried in a header.
    context.Response.Headers["X-Forge-Attachment-FileName"] = Uri.EscapeDataString(record.FileName);
    // Range requests are supported, so a client can resume an interrupted download.
    return Results.File(path, record.ContentType, enableRangeProcessing: true);
}
IResult Info() =>
    Results.Ok(new { app = "TelraZo", version = typeof(Program).Assembly.GetName().Version?.ToString(), organization = options.OrganizationId,
        hammerTrust = true, userIdentities = false, clientCertificates = false });

app.Run();

static async Task<EngineerProfile?> GetEngineerAsync(Guid engineerId, AnvilOptions options, IEngineerRegistry engineers, CancellationToken ct)
{
    var engineer = await engineers.GetEngineerAsync(engineerId, ct);
    // An engineer is returned only when both its organisation and its director match the
    // configured ones; otherwise the result is null.
    return engineer?.Identity.OrganizationId == options.OrganizationId && engineer.Identity.DirectorId == options.DirectorId ? engineer : null;
}
static (Guid Id, string Name) GetDirector(ClaimsPrincipal user)
{
    // A missing or malformed name identifier becomes Guid.Empty.
    var id = Guid.TryParse(user.FindFirstValue(ClaimTypes.NameIdentifier), out var value) ? value : Guid.Empty;
    return (id, user.Identity?.Name ?? "Authenticated Director");
}
// The secret is hashed with SHA-256 over its UTF-8 bytes and returned as 64 upper-case hex
// characters. Every stored secret is compared in this form.
static string HashSecret(string secret) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(secret)));
// The id is the first 16 of the 32 SHA-256 bytes of "spark:" followed by the invitation GUID in
// its default format.
Guid DeterministicSparkId(Guid invitationId) => new(SHA256.HashData(Encoding.UTF8.GetBytes("spark:" + invitationId)).Take(16).ToArray());

public partial class Program
{
}
