/*
 * Builds and runs an ASP.NET Core minimal-API host that logs through Serilog, can run as a Windows
 * service and raises the request body limits for large uploads. Requests pass through bearer-token
 * middleware, a step that strips two response headers, and the licensing middleware. They then
 * reach endpoints whose local static handlers mostly hand off to injected services such as
 * IAnvilGateway, SiteService, ProviderUpgradeService, IPlatformOperationsStore and
 * AnvilUserAccessStore. Login and refresh share one AnvilAuthRateLimiter, which must be called in
 * the order TryBegin, RecordFailure or RecordSuccess, then Complete. Paths that match no route are
 * served index.html.
 */
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Claims;
using TelraZo;
using Forge.Operations.Abstractions;
using Forge.Registries.Sqlite;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Serilog;

var builder = WebApplication.CreateBuilder(args);
// The logger built by LogConfigurator is given the name "TelraZo" and replaces the default host
// logging.
builder.Host.UseSerilog(LogConfigurator.Configure("TelraZo"));
builder.Host.UseWindowsService();
// The multipart form limit and the Kestrel request body limit are set to the same byte count,
// 2,147,483,648 (2^31). Neither layer then rejects an upload the other would accept.
builder.Services.Configure<FormOptions>(options => options.MultipartBodyLengthLimit = 2_147_483_648);
builder.Services.Configure<KestrelServerOptions>(options => options.Limits.MaxRequestBodySize = 2_147_483_648);
// This registers the licensing services that UseForgeLicensing depends on further down, so
// removing one of the two calls breaks the other.
builder.Services.AddForgeLicensing(builder.Configuration);

var app = builder.Build();
// Middleware runs in the order it is added, so the bearer-token check comes before the header step
// and the licensing middleware.
app.UseMiddleware<BearerTokenAuthMiddleware>();
// The two header names are removed from the response before the rest of the pipeline runs.
app.Use(async (context, next) =>
{
    var response = context.Response;
    response.Headers.Remove("Server");
    response.Headers.Remove("X-Powered-By");
    await next();
});
// Licensing runs after the bearer-token middleware, so it sees requests the token check has
// already let through.
app.UseForgeLicensing();

app.MapBusinessOperationTriggerRoutes();
// Only the account routes further down carry RequireAuthorization and a named rate-limiting
// policy. The routes in this block have no endpoint-level policy here, and some of their handlers
// check the caller themselves.
app.MapGet("/anvil/status", status);
app.MapGet("/anvil/badge.svg", statusBadge);
app.MapGet("/anvil/manifest.json", manifest);
app.MapGet("/anvil/release", upgradeManifest);
app.MapGet("/anvil/release/installer.exe", installer);
app.MapPost("/anvil/logout", logout);
app.MapGet("/api/v1/anvil/license", getLicenseSummary);
app.MapPost("/api/v1/anvil/license/redeem", redeemLicense);
app.MapPost("/api/v1/version/check", versionCheck);
app.MapGet("/api/v1/proof/stream", proofStream);
app.MapGet("/api/v1/engineers", engineers);
app.MapGet("/api/v1/customer/portal-summary", customerPortalSummary);
app.MapGet("/api/v1/customer/invoice", customerInvoice);
app.MapPost("/api/v1/onboarding/nodes", onboardNode);
app.MapPost("/api/v1/intake/work-requests", workRequest);
app.MapPut("/api/v1/engineers/{engineerId:guid}", assignEngineer);
app.MapGet("/api/v1/projects/{projectId:guid}/billing", projectBilling);
app.MapGet("/api/v1/projects", projects);
app.MapPost("/api/v1/projects/{projectId:guid}/billing-model", assignProjectBilling);
app.MapGet("/api/v1/company/hierarchy", companyHierarchy);
app.MapGet("/api/v1/company/reporting", companyReporting);
app.MapGet("/api/v1/company/operations-summary", companyOperationsSummary);
app.MapGet("/api/v1/diagnostics/stability", stability);
app.MapGet("/api/v1/capacity", capacity);
app.MapPost("/api/v1/sessions/{sessionId:guid}/complete", completeSession);
app.MapPost("/api/v1/reports", submitReport);
app.MapGet("/api/v1/reports", getReports);
app.MapGet("/winget/packages", wingetPackages);
app.MapGet("/winget/by-id/{moniker}", wingetPackage);
app.MapGet("/winget/installers/{file}", wingetInstaller);
app.MapPost("/api/v1/admin/owner-rescue", forceOwnerRescue);
app.MapPost("/api/v1/auth/login", login);
app.MapPost("/api/v1/auth/refresh", refreshSession);
// "forge-auth" covers account and credential changes. "forge-backup" is kept separate for export
// and restore, so the two groups are limited independently.
app.MapGet("/api/v1/account", account).RequireAuthorization().RequireRateLimiting("forge-auth");
app.MapGet("/api/v1/account/access", accountAccess).RequireAuthorization().RequireRateLimiting("forge-auth");
app.MapPost("/api/v1/account/password", changePassword).RequireAuthorization().RequireRateLimiting("forge-auth");
app.MapGet("/api/v1/account/backup", exportAccount).RequireAuthorization().RequireRateLimiting("forge-backup");
app.MapPost("/api/v1/account/restore", restoreAccount).RequireAuthorization().RequireRateLimiting("forge-backup");
app.MapGet("/api/v1/accounts", listAccounts).RequireAuthorization();
app.MapPost("/api/v1/accounts", createAccount).RequireAuthorization().RequireRateLimiting("forge-auth");
app.MapDelete("/api/v1/accounts/{userId:guid}", removeAccount).RequireAuthorization().RequireRateLimiting("forge-auth");
app.MapPost("/api/v1/accounts/{userId:guid}/password", resetPassword).RequireAuthorization().RequireRateLimiting("forge-auth");

// Each site route hands its work to SiteService. Some pass a fixed path and others wrap a boolean
// result.
app.MapGet("/api/v1/anvil/site/status", siteStatus);
app.MapPost("/api/v1/anvil/site/download-installer", siteDownload);
app.MapPost("/api/v1/anvil/site/regenerate-from-template", siteRegen);
app.MapPost("/api/v1/anvil/site/packaging/prepare", sitePackaging);
app.MapPost("/api/v1/anvil/site/validate-versions", validateVersions);

// Default files must be registered before static files so that a request for a directory is
// rewritten to its index.html before the static file step looks for it.
app.UseDefaultFiles(new DefaultFilesOptions { DefaultFileNames = ["index.html"] });
app.UseStaticFiles();
// Any request that no route or static file matches gets index.html.
app.MapFallbackToFile("index.html");

// Blocks until the host shuts down.
app.Run();

// Copies a snapshot of the gateway's properties into an anonymous object. Each property name
// becomes a JSON key in the response.
static Task<IResult> status(TelraZo.IAnvilGateway g)
{
    return Task.FromResult(Results.Ok(new
    {
        g.HostId,
        g.OperationalState,
        g.IsStopped,
        g.LastError,
        g.HealthStatus,
        g.LastHealthDetails,
        g.LastHealthCheckUtc,
        g.LastContainerRepairUtc,
        g.RepairedDownloadTargets,
        g.FailedVerificationTargets,
        g.RecentCycles
    }));
}

static Task<IResult> statusBadge(TelraZo.IAnvilGateway g)
{
    // Only the exact value "synchronized" counts as healthy. Any other value, null included,
    // produces the "Attention Required" badge.
    var badge = g.HealthStatus is "synchronized";
    var color = badge ? "#087443" : "#b42318";
    var label = badge ? "Fully Connected" : "Attention Required";
    // The $$ prefix keeps single braces literal, and {{label}} and {{color}} are the only
    // interpolations. The text sits at x=88, half of the 176 width, and text-anchor="middle"
    // centres the label on that point.
    var svg = $$"""
<svg xmlns="http://www.w3.org/2000/svg" width="176" height="20" role="img" aria-label="{{label}}"><rect width="176" height="20" fill="{{color}}" rx="3"/><text x="88" y="14" fill="#fff" font-family="Verdana,Geneva,DejaVu Sans,sans-serif" font-size="11" text-anchor="middle">{{label}}</text></svg>
""";
    return Task.FromResult<IResult>(Results.Content(svg, "image/svg+xml"));
}

static async Task<IResult> manifest(TelraZo.SiteService s) {
    // Passes a fixed engine-manifest path, so the request contributes nothing but the call itself.
    return await s.HandleAsync("/forge/v1/engine/manifest");
}
static async Task<IResult> upgradeManifest(TelraZo.ProviderUpgradeService s) {
    return await s.HandleAsync("/forge/v1/engine/upgrade");
}
static async Task<IResult> installer(TelraZo.ProviderUpgradeService s) {
    // The installer file name is fixed here and is not taken from the request.
    return await s.HandleInstallerAsync("Forge.Ignite-v4.0.10.0.exe");
}
// Despite the route name, this stops the gateway itself. Any exception from Stop is returned as a
// 500 problem response whose detail is the exception message.
static Task<IResult> logout(TelraZo.IAnvilGateway g) {
    try {
        g.Stop();
        return Task.FromResult(Results.Ok(new { success = true }));
    }
    catch (Exception ex) {
        return Task.FromResult(Results.Problem(
            title: "Graceful shutdown failed",
            detail: ex.Message,
            statusCode: 500));
    }
}

static async Task<IResult> getLicenseSummary(TelraZo.IAnvilGateway? g) {
    // The null-forgiving operator only silences the compiler. If the gateway resolves to null,
    // this line throws a NullReferenceException.
    return await g!.LicenseAsync();
}

static async Task<IResult> redeemLicense(RedeemLocalCouponRequest req, TelraZo.IAnvilGateway? g) {
    return await g!.RedeemLicenseAsync(req.CouponCode);
}
static async Task<IResult> versionCheck(TelraZo.IAnvilGateway g, HttpRequest r) {
    // A JSON null body becomes an empty dictionary. A value in the body that is not a string makes
    // deserialization throw.
    var body = await r.ReadFromJsonAsync<Dictionary<string, string>>() ?? [];
    // If host_id is missing, sourceHostId stays null and is still passed on to RegisterAsync.
    body.TryGetValue("host_id", out var sourceHostId);
    return await g.RegisterAsync(sourceHostId);
}

static async Task<IResult> siteStatus(TelraZo.SiteService s) {
    return await s.HandleAsync("/forge/v1/site/status");
}

static async Task<IResult> siteDownload(TelraZo.SiteService s, HttpRequest r) {
    // The body must be a JSON document. An empty body makes ParseAsync throw before any download
    // starts.
    using var doc = await System.Text.Json.JsonDocument.ParseAsync(r.Body);
    var name = doc.RootElement.TryGetProperty("artifact", out var value) ? value.GetString() : null;
    // A missing, null, empty or whitespace artifact falls back to the fixed installer name.
    var ok = await s.DownloadAsync(string.IsNullOrWhiteSpace(name) ? "Forge.Ignite-v4.0.10.0.exe" : name);
    // The echoed artifact uses only a null fallback. For {"artifact":"  "}, the default installer
    // is downloaded but "  " is returned as the artifact.
    return Results.Ok(new { success = ok, artifact = name ?? "Forge.Ignite-v4.0.10.0.exe" });
}

static async Task<IResult> siteRegen(TelraZo.SiteService s) {
    return Results.Ok(new { success = await s.TemplateAsync() });
}

static async Task<IResult> sitePackaging(TelraZo.SiteService s) {
    return Results.Ok(new { success = await s.PackagingPrepareAsync() });
}

static async Task<IResult> validateVersions(TelraZo.SiteService s) {
    return await s.ValidateVersionsAsync();
}

static Task<IResult> proofStream(TelraZo.IAnvilGateway g, CancellationToken ct) {
    // The token is the request-aborted token, so the stream can end when the client disconnects.
    return g.ProofStreamAsync(ct);
}


static Task<IResult> engineers(TelraZo.IAnvilGateway? g) {
    return g!.GetEngineersAsync();
}

static Task<IResult> projects(TelraZo.IAnvilGateway? g) {
    return g!.GetProjectsAsync();
}

// The three company handlers pass the store, options and token through to AnvilWorkforceHandlers
// unchanged.
static Task<IResult> companyOperationsSummary(
    IPlatformOperationsStore store,
    TelraZo.AnvilOptions options,
    CancellationToken ct)
    => TelraZo.AnvilWorkforceHandlers.CompanyOperationsSummaryAsync(store, options, ct);

static Task<IResult> companyHierarchy(
    IPlatformOperationsStore store,
    TelraZo.AnvilOptions options,
    CancellationToken ct)
    => TelraZo.AnvilWorkforceHandlers.CompanyHierarchyAsync(store, options, ct);

static Task<IResult> companyReporting(
    IPlatformOperationsStore store,
    TelraZo.AnvilOptions options,
    CancellationToken ct)
    => TelraZo.AnvilWorkforceHandlers.CompanyReportingAsync(store, options, ct);

static async Task<IResult> customerPortalSummary(
    TelraZo.IAnvilGateway gateway,
    IPlatformOperationsStore store,
    CancellationToken ct)
{
    // The current UTC time is read once here and handed to the summary builder, so the whole
    // summary is built against a single instant.
    return Results.Ok(await TelraZo.AnvilCustomerPortalHandlers.BuildSummaryAsync(
        gateway, store, DateTimeOffset.UtcNow, ct));
}

static async Task<IResult> customerInvoice(
    [Microsoft.AspNetCore.Mvc.FromHeader(Name = "Authorization")] string? authorization,
    IPlatformOperationsStore store,
    CancellationToken ct)
{
    // A missing Authorization header becomes an empty string, and the header text is passed on as
    // UTF-8 bytes.
    var customerId = TelraZo.AnvilCustomerPortalHandlers.CustomerPortalAccess.CustomerIdFromPortalHeader(
        System.Text.Encoding.UTF8.GetBytes(authorization ?? ""));
    // A null, empty or whitespace customer id from the header ends the request with 401.
    if (string.IsNullOrWhiteSpace(customerId))
        return Results.Unauthorized();

    var invoice = await store.FindInvoiceRecordAsync(
        TelraZo.AnvilOptions.FromEnvironment().OrganizationId,
        customerId,
        DateTimeOffset.UtcNow,
        ct);
    // A null lookup becomes 404 with code NO_INVOICE. Otherwise the record is returned as it is.
    return invoice is null
        ? Results.NotFound(new { code = "NO_INVOICE", message = "No invoice has been issued for this window." })
        : Results.Ok(invoice);
}

// Onboarding and both billing routes are thin pass-throughs to AnvilOperationsHandlers. The route
// Guid and the JSON body are bound by the framework before the call.
static async Task<IResult> onboardNode(
    [Microsoft.AspNetCore.Mvc.FromBody] TelraZo.NodeOnboardingRequest request,
    IPlatformOperationsStore store,
    TelraZo.AnvilOptions options,
    CancellationToken ct)
    => await TelraZo.AnvilOperationsHandlers.OnboardNodeAsync(request, store, options, ct);

static Task<IResult> projectBilling(
    Guid projectId,
    IPlatformOperationsStore store,
    CancellationToken ct)
    => TelraZo.AnvilOperationsHandlers.ProjectBillingAsync(projectId, store, ct);

static async Task<IResult> assignProjectBilling(
    Guid projectId,
    [Microsoft.AspNetCore.Mvc.FromBody] TelraZo.AssignProjectBillingRequest request,
    IPlatformOperationsStore store,
    TelraZo.AnvilOptions options,
    CancellationToken ct)
    => await TelraZo.AnvilOperationsHandlers.AssignProjectBillingAsync(
        projectId, request, store, options, ct);





// engineerId is not in the route template, so it is bound from the query string. Because it is a
// non-nullable Guid, a request without it fails binding. A null result from Authorize becomes 403.
static async Task<IResult> capacity(IPlatformOperationsStore store, TelraZo.AnvilOptions options, Guid engineerId, CancellationToken ct) {
    var engineer = await Authorize(store, options, engineerId, ct);
    return engineer is null ? Results.Forbid() : Results.Ok(await TelraZo.AnvilOperationsHandlers.EngineerCapacityAsync(store, engineer, ct));
}
static async Task<IResult> submitReport(DailyEngineeringReport report, IPlatformOperationsStore store, TelraZo.AnvilOptions options, CancellationToken ct) {
    // Authorization is checked against the EngineerId carried inside the submitted report.
    var engineer = await Authorize(store, options, report.EngineerId, ct);
    return engineer is null ? Results.Forbid() : Results.Ok(await TelraZo.AnvilOperationsHandlers.SubmitDailyReportAsync(store, report, options, engineer, ct));
}
static async Task<IResult> getReports(System.Security.Claims.ClaimsPrincipal user, IPlatformOperationsStore store, TelraZo.AnvilOptions options, CancellationToken ct, Guid? engineerId = null, DateTimeOffset? start = null, DateTimeOffset? end = null, int page = 1, int size = 100) {
    // With an engineerId, the caller is treated as that engineer and only that engineer's reports
    // are returned.
    if (engineerId is { } callerEngineerId) {
        var engineer = await Authorize(store, options, callerEngineerId, ct);
        return engineer is null ? Results.Forbid() : Results.Ok(await TelraZo.AnvilOperationsHandlers.EngineerReportsAsync(store, engineer, start, end, page, size, ct));
    }
    // Without an engineerId, only the actor whose id equals DirectorId may list reports. Everyone
    // else gets 403.
    if (CurrentActor(user).ActorId != options.DirectorId) return Results.Forbid();
    // The argument order differs from EngineerReportsAsync, with page and size before start and
    // end here, so check it when editing either call. page and size are passed without clamping.
    return Results.Ok(await TelraZo.AnvilOperationsHandlers.DirectorReportsAsync(store, page, size, start, end, ct));
}
// A single wrapper used by the engineer routes. A null profile means the engineer id did not pass
// AuthorizedEngineerAsync.
static async Task<Forge.EngineerRegistry.Abstractions.EngineerProfile?> Authorize(IPlatformOperationsStore store, TelraZo.AnvilOptions options, Guid engineerId, CancellationToken ct) => await TelraZo.AnvilOperationsHandlers.AuthorizedEngineerAsync(store, options, engineerId, ct);

static async Task<IResult> forceOwnerRescue(
    Forge.EngineerRegistry.Abstractions.IEngineerRegistry registry,
    Forge.Registries.Sqlite.AnvilUserAccessStore users,
    TelraZo.AnvilOptions options,
    HttpContext context,
    CancellationToken ct) {
    var caller = CurrentActor(context.User);
    // The caller must match both the configured owner id and the owner role. A match on only one
    // gives 403.
    if (caller.ActorId != options.OwnerId || caller.Role != Forge_AccessRole_OwnerValue)
        return Results.Forbid();
    var profile = await registry.GetEngineerAsync(options.OwnerId, ct);
    var account = await users.FindUserAsync(options.OwnerId, ct);
    // A null profile or account makes the first clause that touches it true, so the later member
    // accesses are never reached with null. Any failed condition returns 409.
    if (profile?.OperationalState != Forge.EngineerRegistry.Abstractions.EngineerOperationalState.Active
        || profile.AuthorityIdentityId is null
        || account?.Active != true
        || account.OrganizationId != options.OrganizationId
        || account.Role != Forge.Registries.Sqlite.AnvilUserRole.Owner
        || !profile.AuthorityFingerprint.AsSpan().SequenceEqual(
            SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(account.PasswordHash))))
        return Results.Conflict(new { code = "OWNER_IDENTITY_RECONCILIATION_REQUIRED" });
    // Runs only once every check above has passed.
    return Results.Ok(await users.ForceOwnerPasswordChangeAsync(options.OwnerId, ct));
}

static async Task<IResult> login(LoginRequest request, Forge.Registries.Sqlite.AnvilUserAccessStore store, AnvilAuthRateLimiter limiter, TelraZo.AnvilOptions options, HttpContext? httpContext, CancellationToken ct) {
    // The limiter key combines the remote IP with the username. A missing IP or username still
    // produces a key.
    var clientKey = AnvilAuthRateLimiter.ClientKey(httpContext?.Connection.RemoteIpAddress?.ToString(), request.Username ?? "");
    // If TryBegin fails, the method returns before the try block, so Complete is called only for
    // attempts that TryBegin admitted.
    if (!limiter.TryBegin(clientKey))
        return Results.Problem(statusCode: StatusCodes.Status429TooManyRequests, title: "Authentication is temporarily limited.");
    try {
        var user = await store.FindUserAsync(request.Username, ct);
        // The checks short-circuit in order. A null user skips password verification, and accounts
        // that are inactive, in another organization or have a null PasswordChangedAt are refused
        // like a wrong password.
        if (user is null || !PasswordHasher.Verify(request.Password ?? "", user.PasswordHash) || !user.Active || user.OrganizationId != options.OrganizationId || !user.PasswordChangedAt.HasValue) {
            // Failures are recorded only for the credential check. A null device session or token
            // result below returns 401 without a recorded failure.
            limiter.RecordFailure(clientKey);
            return Results.Unauthorized();
        }
        // The installation id is derived from the device label, so the same label maps to the same
        // id at every login.
        var issued = await store.IssueDeviceSessionAsync(user.UserId, CreateInstallationId(request.DeviceLabel), ct);
        if (issued is null) return Results.Unauthorized();
        var (device, refreshSecret) = issued.Value;
        // Access tokens issued at login are valid for a fixed 15 minutes.
        var tokens = await store.CreateSessionTokensAsync(user.UserId, user.Role, device, TimeSpan.FromMinutes(15), ct);
        if (tokens is null) return Results.Unauthorized();
        // The public profile is returned only when the user must change their password. Otherwise
        // it is null.
        var profile = user.MustChangePassword ? Forge.Registries.Sqlite.UserPublicProfile.From(user, isDirector: user.UserId == options.DirectorId) : null;
        limiter.RecordSuccess(clientKey);
        return Results.Ok(new LoginResponse(tokens.Token, profile, user.MustChangePassword, tokens.Expires, device, null, tokens.RefreshToken, refreshSecret));
    }
    finally {
        // Complete runs on every path after a successful TryBegin, exceptions included.
        limiter.Complete(clientKey);
    }
}

static async Task<IResult> refreshSession(
    SessionRefreshRequest? request,
    Forge.Registries.Sqlite.AnvilUserAccessStore store,
    AnvilAuthRateLimiter limiter,
    TelraZo.AnvilOptions options,
    HttpContext? httpContext,
    CancellationToken ct) {
    // Refresh keys the limiter on IP and device label, not username. A null request still yields a
    // key.
    var clientKey = AnvilAuthRateLimiter.ClientKey(
        httpContext?.Connection.RemoteIpAddress?.ToString(),
        request?.DeviceLabel);
    if (!limiter.TryBegin(clientKey))
        return Results.Problem(statusCode: StatusCodes.Status429TooManyRequests, title: "Session refresh is temporarily limited.");
    try {
        // Missing lifetimes default to 15 minutes, and the value is clamped to 5..120. A request
        // for 200 gets 120, and a request for 1 gets 5.
        var minutes = Math.Clamp(request?.MinutesValid ?? 15, 5, 120);
        // A null or unknown refresh token is left to the store, and a null result is counted as a
        // failure.
        var refreshed = await store.RefreshSessionAsync(request?.RefreshToken, minutes, ct);
        if (refreshed is null) {
            limiter.RecordFailure(clientKey);
            return Results.Unauthorized();
        }
        // The third tuple element is not used here.
        var (tokens, user, _) = refreshed.Value;
        var profile = user.MustChangePassword ? Forge.Registries.Sqlite.UserPublicProfile.From(user, isDirector: user.UserId == options.DirectorId) : null;
        limiter.RecordSuccess(clientKey);
        return Results.Ok(new LoginResponse(tokens.Token, profile, user.MustChangePassword, tokens.Expires, tokens.DeviceId, null, tokens.RefreshToken));
    }
    finally {
        limiter.Complete(clientKey);
    }
}

static Guid CreateInstallationId(string? deviceLabel) {
    // Trimming and lower-casing make " Laptop " and "laptop" produce the same id. Every blank
    // label shares the single seed "shared-session".
    var seed = string.IsNullOrWhiteSpace(deviceLabel) ? "shared-session" : deviceLabel.Trim().ToLowerInvariant();
    var bytes = System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(seed));
    // MD5 yields exactly the 16 bytes the Guid constructor requires, so the same seed always gives
    // the same Guid.
    return new Guid(bytes);
}
// Waits synchronously for the lookup and wraps the outcome in a completed task. A user id with no
// stored record gives 404.
static Task<IResult> account(System.Security.Claims.ClaimsPrincipal user, Forge.Registries.Sqlite.AnvilUserAccessStore store, TelraZo.AnvilOptions options, CancellationToken ct) {
    var id = User(user);
    if (id is null) return Task.FromResult(Results.Unauthorized());
    return Task.FromResult(store.FindUserAsync(id.Value, ct).GetAwaiter().GetResult() is { } u ? Results.Ok(Forge.Registries.Sqlite.UserPublicProfile.From(u, isDirector: u.UserId == options.DirectorId)) : Results.NotFound());
}

static Task<IResult> accountAccess(System.Security.Claims.ClaimsPrincipal user, Forge.Registries.Sqlite.AnvilUserAccessStore store, TelraZo.AnvilOptions options, CancellationToken ct) {
    var id = User(user);
    if (id is null) return Task.FromResult(Results.Unauthorized());
    // Same lookup as account, but it returns the permission set computed against DirectorId
    // instead of the profile.
    return Task.FromResult(store.FindUserAsync(id.Value, ct).GetAwaiter().GetResult() is { } u ? Results.Ok(Forge.Registries.Sqlite.UserAccessPermissions.From(u, options.DirectorId)) : Results.NotFound());
}

static async Task<IResult> changePassword(ChangePasswordRequest request, System.Security.Claims.ClaimsPrincipal user, Forge.Registries.Sqlite.AnvilUserAccessStore store, TelraZo.AnvilOptions options, CancellationToken ct) {
    var id = User(user);
    if (id is null) return Results.Unauthorized();
    // A false result from the store, for whatever reason, is reported as a single 400 problem.
    return await store.ChangePasswordAsync(id.Value, request.CurrentPassword, request.NewPassword, ct) ? Results.Ok(new { success = true }) : Results.Problem(statusCode: StatusCodes.Status400BadRequest, title: "Password change was rejected.");
}

static async Task<IResult> exportAccount(System.Security.Claims.ClaimsPrincipal user, AnvilAccountMaintenance maintenance, CancellationToken ct) {
    var id = User(user);
    if (id is null) return Results.Unauthorized();
    // Exports only the calling user's own data, identified by the id taken from the claims.
    return Results.Ok(await maintenance.ExportAsync(id.Value, ct));
}

static async Task<IResult> restoreAccount(AnvilAccountBackup payload, System.Security.Claims.ClaimsPrincipal user, AnvilAccountMaintenance maintenance, CancellationToken ct) {
    var id = User(user);
    if (id is null) return Results.Unauthorized();
    // A backup the store rejects becomes 400. The id used is always the caller's, not one taken
    // from the payload.
    return await maintenance.RestoreAsync(id.Value, payload, ct) ? Results.Ok(new { success = true }) : Results.Problem(statusCode: StatusCodes.Status400BadRequest, title: "Credential backup was rejected.");
}

static async Task<IResult> listAccounts(System.Security.Claims.ClaimsPrincipal user, Forge.Registries.Sqlite.AnvilUserAccessStore store, AnvilRoleAuthorizationService roleAuthorization, TelraZo.AnvilOptions options, CancellationToken ct) {
    var id = User(user);
    if (id is null) return Results.Unauthorized();
    // Being signed in is not enough. The actor must also pass the ManageAccounts role check.
    if (!roleAuthorization.CanPerform(CurrentActor(user), AnvilRoleAction.ManageAccounts))
        return Results.Forbid();
    var profiles = (await store.ListUsersAsync(ct)).Select(u => Forge.Registries.Sqlite.UserPublicProfile.From(u, isDirector: u.UserId == options.DirectorId));
    return Results.Ok(profiles);
}

static async Task<IResult> createAccount(CreateCredentialRequest request, System.Security.Claims.ClaimsPrincipal user, Forge.Registries.Sqlite.AnvilUserAccessStore store, TelraZo.AnvilOptions options, CancellationToken ct) {
    var id = User(user);
    // The role is parsed before the sign-in check. An unknown role string becomes null, which
    // RoleForProvisioning turns into the viewer role unless the id is a configured one.
    var requestedRole = ParseUserRole(request.Role);
    if (id is null) return Results.Unauthorized();
    // The same cap of 25 is given to both the validation step and the store.
    const int maximumAccounts = 25;
    try {
        // Exactly one record is validated against the existing accounts. A missing UserId gets a
        // fresh Guid, and a missing username becomes empty.
        var records = AnvilAccountProvisioning.ValidatedRecords(
            record: (request.UserId ?? Guid.NewGuid(), request.Username ?? "", RoleForProvisioning(options, request.UserId, requestedRole)),
            records: [],
            maximumAccounts: maximumAccounts,
            existingAccountRecords: await store.ListUsersAsync(ct));
        // The validated record, not the raw request, supplies the user id, username and role.
        var result = await store.CreateCredentialAsync(records[0].UserId, records[0].Username, request.Password, id.Value, options.OfflineAccountCustodian, options, maximumAccounts, records[0].Role, ct);
        // Any result other than Created becomes 409, with InvalidCredentials and LimitReached
        // mapped to their own codes.
        return result == Forge.Registries.Sqlite.AnvilUserAccountCreationResult.Created
            ? Results.Ok(new { success = true })
            : Results.Conflict(new { success = false, code = result switch { Forge.Registries.Sqlite.AnvilUserAccountCreationResult.InvalidCredentials => "INVALID_CREDENTIALS", Forge.Registries.Sqlite.AnvilUserAccountCreationResult.LimitReached => "ACCOUNT_LIMIT_REACHED", _ => "ACCOUNT_CREATION_REJECTED" } });
    }
    catch (InvalidOperationException) {
        // An InvalidOperationException from this block is reported as DIRECTOR_BOOTSTRAP_REQUIRED.
        return Results.BadRequest(new { success = false, code = "DIRECTOR_BOOTSTRAP_REQUIRED" });
    }
}

static async Task<IResult> removeAccount(Guid userId, System.Security.Claims.ClaimsPrincipal user, Forge.Registries.Sqlite.AnvilUserAccessStore store, TelraZo.AnvilOptions options, Microsoft.Extensions.Logging.ILoggerFactory logs, CancellationToken ct) {
    var id = User(user);
    var actor = CurrentActor(user);
    if (id is null) return Results.Unauthorized();
    // The store decides permission from the actor's id, role and the configured director.
    var result = await store.RemoveCredentialAsync(userId, id.Value, options.DirectorId, actor.Role, options, ct);
    // Only accepted removals are logged, and the log records the acting user's id, not the removed
    // account's.
    if (result == Forge.Registries.Sqlite.AnvilUserMutationResult.Accepted)
        LoggerExtensions.LogInformation(
            logs.CreateLogger(nameof(removeAccount)),
            "Anvil user account removed by {ActorId}",
            id.Value);
    // NotFound becomes 404 and Forbidden becomes 403. Any other result becomes 400.
    return result == Forge.Registries.Sqlite.AnvilUserMutationResult.Accepted
        ? Results.Ok(new { success = true })
        : result == Forge.Registries.Sqlite.AnvilUserMutationResult.NotFound ? Results.NotFound() : result == Forge.Registries.Sqlite.AnvilUserMutationResult.Forbidden ? Results.Forbid() : Results.Problem(statusCode: StatusCodes.Status400BadRequest, title: "Removal was rejected.");
}

static async Task<IResult> resetPassword(Guid userId, ResetPasswordRequest request, System.Security.Claims.ClaimsPrincipal user, Forge.Registries.Sqlite.AnvilUserAccessStore store, TelraZo.AnvilOptions options, Microsoft.Extensions.Logging.ILoggerFactory logs, CancellationToken ct) {
    var id = User(user);
    var actor = CurrentActor(user);
    if (id is null) return Results.Unauthorized();
    // Director directly resets; non-director submits a reset request for someone else's account.
    if (userId != id.Value && actor.ActorId != options.DirectorId)
        return await store.RequestPasswordResetAsync(userId, id.Value, ct) ? Results.Ok(new { success = true, pending = true }) : Results.NotFound();
    // This point is reached for a reset of one's own account or for any reset by the director.
    var target = await store.FindUserAsync(userId, ct);
    // When the target account has a generated email address, a new password is generated and
    // overrides the one in the request. For a missing target this stays null.
    var temporaryPassword = target is not null && target.GeneratedEmailAddress ? new CredentialPasswordGenerator().Generate() : null;
    var result = await store.ResetPasswordAsync(userId, temporaryPassword ?? request.NewPassword, actor.ActorId, actor.Role, options, ct);
    if (result == Forge.Registries.Sqlite.AnvilPasswordResetResult.Reset) {
        LoggerExtensions.LogInformation(logs.CreateLogger(nameof(resetPassword)), "Anvil user password reset");
        // temporary_password is null in the response unless a password was generated above.
        return Results.Ok(new { success = true, temporary_password = temporaryPassword });
    }
    // NotFound becomes 404 and Forbidden becomes 403. Any other result becomes 400.
    return result == Forge.Registries.Sqlite.AnvilPasswordResetResult.NotFound ? Results.NotFound() :
        result == Forge.Registries.Sqlite.AnvilPasswordResetResult.Forbidden ? Results.Forbid() :
        Results.Problem(statusCode: StatusCodes.Status400BadRequest, title: "Password reset was rejected.");
}

static string RoleForProvisioning(TelraZo.AnvilOptions options, Guid? userId, Forge.Registries.Sqlite.AnvilUserRole? requestedRole) {
    // The configured director and owner ids take precedence over the requested role. Asking for
    // Viewer with the director's id still yields the director role.
    if (userId == options.DirectorId)
        return Forge_AccessRole_DirectorValue;
    if (userId == options.OwnerId)
        return Forge_AccessRole_OwnerValue;
    // Employee is granted only when the id equals EmployeeId. Requesting Employee for any other id
    // falls through to Viewer, as does a null or unknown role.
    return requestedRole switch {
        Forge.Registries.Sqlite.AnvilUserRole.Owner => Forge_AccessRole_OwnerValue,
        Forge.Registries.Sqlite.AnvilUserRole.Director => Forge_AccessRole_DirectorValue,
        Forge.Registries.Sqlite.AnvilUserRole.Partner => Forge_AccessRole_PartnerValue,
        Forge.Registries.Sqlite.AnvilUserRole.Employee when userId == options.EmployeeId => Forge_AccessRole_EmployeeValue,
        Forge.Registries.Sqlite.AnvilUserRole.Viewer => Forge_AccessRole_ViewerValue,
        _ => Forge_AccessRole_ViewerValue
    };
}



static Forge.Registries.Sqlite.AnvilUserRole? ParseUserRole(string? value) {
    // Parsing ignores case, so "owner" and "OWNER" both match. Enum.TryParse also accepts numeric
    // strings, and null or unmatched text returns null.
    return Enum.TryParse<Forge.Registries.Sqlite.AnvilUserRole>(value, ignoreCase: true, out var role) ? role : null;
}

public partial class Program { }

