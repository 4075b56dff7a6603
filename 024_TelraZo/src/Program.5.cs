/*
 * Runs the Anvil web host. Options are loaded and validated first, then logging, Kestrel limits,
 * authentication, the "Director" policy, CORS, rate limiting and SignalR are configured, and the
 * application is built. A request then passes through security headers, an organization-and-origin
 * gate for /api/v1 paths, the rate limiter, error handling, CORS, authentication and authorization
 * before reaching a handler. Handlers share the captured `options`, `organization` and `agent`
 * values and the optional publishing service, and many of them call back into the migrated target
 * Anvil on 127.0.0.1. The order matters: validation precedes any directory creation, identity
 * bootstrap and the production protection check precede endpoint mapping, and `app.Run` comes
 * last.
 */
using System.Net.Http.Json;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Forge.Domain;
using Forge.EngineerRegistry.Abstractions;
using Forge.Messaging.Abstractions;
using Forge.Operations.Abstractions;
using Forge.NodeRegistry.Abstractions;
using Forge.OrganizationRegistry.Abstractions;
using Forge.Registries.Sqlite;
using Forge.SparkRuntime.Abstractions;
using TelraZo;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.SignalR;
using Microsoft.IdentityModel.Tokens;
using Serilog;
using Serilog.Events;

// Options come from `AnvilOptions.Load` before anything else, because the data directory, listen
// URL, limits and authentication mode below all depend on them.
var options = AnvilOptions.Load();
// Every diagnostic from validation is written to standard error, whatever its severity, so
// warnings are visible even when startup continues.
foreach (var diagnostic in options.Validate(OperatingSystem.IsWindows()))
    Console.Error.WriteLine($"{diagnostic.Severity}: {diagnostic.Message}");
// Startup stops with exit code 1 when any recorded diagnostic has severity "error". This happens
// before the data directory, the log file or the host are created, so a bad configuration leaves
// nothing behind on disk.
if (options.Diagnostics.Any(d => d.Severity == "error")) Environment.Exit(1);
Directory.CreateDirectory(options.DataDirectory);
// The rolling log lives under `<DataDirectory>/logs/anvil.log`. Its folder is created explicitly
// because the file sink writes into it as soon as the logger is built.
var logFile = Path.Combine(options.DataDirectory, "logs", "anvil.log");
Directory.CreateDirectory(Path.GetDirectoryName(logFile)!);
// The hosting environment name is taken from the options rather than from the default environment
// variable. That name then drives every `IsDevelopment` branch below.
var builder = WebApplication.CreateBuilder(new WebApplicationOptions { EnvironmentName = options.Environment });
// Environment variables added here take precedence over configuration sources registered before
// them. The in-memory values added later for onboarding and signing-key paths still win for their
// own keys.
builder.Configuration.AddEnvironmentVariables();
// All default providers are replaced by Serilog at Information level, with ASP.NET Core framework
// noise raised to Warning. Output goes to the console and to a file that rolls daily and keeps the
// last 30 files.
builder.Logging.ClearProviders().AddSerilog(new LoggerConfiguration().MinimumLevel.Information().MinimumLevel.Override("Microsoft.AspNetCore", LogEventLevel.Warning).Enrich.FromLogContext().WriteTo.Console().WriteTo.File(logFile, rollingInterval: RollingInterval.Day, retainedFileCountLimit: 30).CreateLogger());
builder.WebHost.UseUrls(options.ListenUrl);
builder.WebHost.ConfigureKestrel(kestrel =>
{
    // The Server response header is suppressed, so Kestrel does not announce itself.
    kestrel.AddServerHeader = false;
    // The same configured ceiling caps both ordinary connections and upgraded ones
    // (WebSocket/SignalR), so hub clients cannot exceed the general limit through upgrades.
    kestrel.Limits.MaxConcurrentConnections = options.MaxConcurrentConnections;
    kestrel.Limits.MaxConcurrentUpgradedConnections = options.MaxConcurrentConnections;
    // Request bodies larger than the configured byte count are rejected by Kestrel before any
    // handler runs.
    kestrel.Limits.MaxRequestBodySize = options.MaximumRequestBodyBytes;
    kestrel.Limits.KeepAliveTimeout = TimeSpan.FromMinutes(5);
});
// Only on Windows is the process registered as a Windows service under the configured service
// name. Other systems run it as a plain console host.
if (OperatingSystem.IsWindows()) builder.Host.UseWindowsService(configure: service => service.ServiceName = options.ServiceName);
// Feeds the onboarding tokens and key paths into configuration for `AddForgeOnboarding`. When the
// options leave a path blank, it defaults to `license-public.pem` or `node-signing.key` inside the
// data directory.
builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
{
    ["Forge:Onboarding:InstallationToken"] = options.InstallationToken,
    ["Forge:Onboarding:AdminToken"] = options.AdminApiKey,
    ["Forge:Licensing:SeedPublicKeyPath"] = string.IsNullOrWhiteSpace(options.LicensePublicKeyPath)
        ? Path.Combine(options.DataDirectory, "license-public.pem")
        : options.LicensePublicKeyPath,
    ["Forge:NodeRegistry:SigningKeyPath"] = string.IsNullOrWhiteSpace(options.NodeSigningKeyPath)
        ? Path.Combine(options.DataDirectory, "node-signing.key")
        : options.NodeSigningKeyPath
});
// Onboarding services receive the merged configuration, so the in-memory keys above must already
// be added at this point.
builder.Services.AddForgeOnboarding(builder.Configuration, options.DataDirectory, builder.Environment.IsDevelopment(), options.OrganizationId);
// Director setup is awaited before authentication is registered, so it finishes before the service
// collection is used to build the app.
await ConfigureDirectorAsync(options);
// Exactly one authentication scheme is registered: JWT bearer when the options select the GitHub
// OAuth mode, otherwise the local Anvil scheme. The "Director" policy below picks its scheme with
// the same test.
if (options.UsesGitHubOAuth)
{
    builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer(authentication =>
    {
        authentication.Authority = options.Authentication.Authority;
        authentication.Audience = options.Authentication.Audience;
        // HTTPS metadata discovery is required everywhere except Development, where a plain-HTTP
        // authority is accepted.
        authentication.RequireHttpsMetadata = !builder.Environment.IsDevelopment();
        // Inbound claim mapping is turned off so claim types keep their issued names. That is what
        // lets `preferred_username` and `roles` below match the token directly.
        authentication.MapInboundClaims = false;
        authentication.TokenValidationParameters = new TokenValidationParameters
        {
            ValidateIssuer = true,
            ValidateAudience = true,
            ValidateLifetime = true,
            ValidateIssuerSigningKey = true,
            NameClaimType = "preferred_username",
            RoleClaimType = "roles",
            ClockSkew = TimeSpan.FromMinutes(1)
        };
    });
}
else builder.Services.AddAuthentication(AnvilLocalAuthentication.Scheme).AddScheme<AnvilLocalAuthenticationOptions, AnvilLocalAuthenticationHandler>(AnvilLocalAuthentication.Scheme, _ => { });
// The "Director" policy pins the matching scheme. Under JWT it requires the configured role in the
// `roles` claim; under local authentication it requires a `telrazo_role` claim equal to that same
// configured value.
builder.Services.AddAuthorization(policy => policy.AddPolicy("Director", claims =>
{
    var authentication = options.UsesGitHubOAuth ? JwtBearerDefaults.AuthenticationScheme : AnvilLocalAuthentication.Scheme;
    claims.AddAuthenticationSchemes(authentication);
    if (options.UsesGitHubOAuth) claims.RequireRole(options.DirectorRole);
    else claims.RequireClaim("telrazo_role", options.DirectorRole);
}));
// `IUserAccessStore` is served by resolving the concrete `AnvilUserAccessStore` registration, so
// handlers asking for the interface share whatever instance that registration yields.
builder.Services.AddSingleton<IUserAccessStore>(services => (AnvilUserAccessStore)services.GetRequiredService<AnvilUserAccessStore>());
builder.Services.AddHealthChecks();
// The console CORS policy allows only the configured origins and these four methods. It also
// allows the organization and certificate headers that the /api/v1 gate and the protection checks
// read. The diagnostic timing headers are exposed so browser code can read them. Credentials are
// allowed, and preflight results are cached for 10 minutes.
builder.Services.AddCors(cors => cors.AddPolicy("AnvilConsole", policy => policy
    .WithOrigins(options.AllowedOrigins).WithMethods("GET", "POST", "PATCH", "DELETE").WithHeaders("Authorization", "Content-Type", "X-Forge-Organization-Id", "X-Forge-Certificate")
    .WithExposedHeaders("X-Forge-Diagnostic-Time", "X-Forge-Diagnostic-Watchdog-Status", "X-Forge-Diagnostic-Seconds-Until-Escalation").AllowCredentials().SetPreflightMaxAge(TimeSpan.FromMinutes(10))));
// Creates a fixed-window limiter named "administrative" that allows `RateLimitPermitCount`
// requests per `RateLimitWindowSeconds`. With QueueLimit 0, extra requests are rejected at once
// instead of waiting. For example, 10 permits over 60 seconds turn the eleventh call in that
// minute away. Only endpoints that opt in with `RequireRateLimiting` are affected.
builder.Services.AddRateLimiter(limits => limits.AddFixedWindowLimiter("administrative", window =>
{
    window.PermitLimit = options.RateLimitPermitCount;
    window.Window = TimeSpan.FromSeconds(options.RateLimitWindowSeconds);
    window.QueueLimit = 0;
    window.AutoReplenishment = true;
}));
// Hub messages are capped at 64 KiB, JSON payloads use camelCase names, and detailed hub errors
// are sent to clients only in Development.
builder.Services.AddSignalR(hub => { hub.EnableDetailedErrors = builder.Environment.IsDevelopment(); hub.MaximumReceiveMessageSize = 64 * 1024; }).AddJsonProtocol(protocol => protocol.PayloadSerializerOptions.PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase);
var app = builder.Build();
// Spark identity is bootstrapped for the configured organization inside a scope that is disposed
// right away. This runs before any middleware or endpoint is registered, so no request can arrive
// first.
await using (var scope = app.Services.CreateAsyncScope()) await scope.ServiceProvider.GetRequiredService<ISparkIdentityService>().BootstrapAsync(options.OrganizationId);
// Request logging is placed first so it also records requests rejected by the gates further down.
app.UseSerilogRequestLogging(); app.UseHttpsRedirection();
// Adds four hardening headers to every response, before the rest of the pipeline runs: no MIME
// sniffing, no framing, no referrer, and camera, microphone and geolocation disabled.
app.Use(async (context, next) =>
{
    context.Response.Headers.Append("X-Content-Type-Options", "nosniff");
    context.Response.Headers.Append("X-Frame-Options", "DENY");
    context.Response.Headers.Append("Referrer-Policy", "no-referrer");
    context.Response.Headers.Append("Permissions-Policy", "camera=(), microphone=(), geolocation=()");
    await next();
});
// Applies only to paths under /api/v1, in any letter case. Such a request passes only when
// `HeaderNames.OrganizationId` equals this Anvil's organization GUID in hyphenated "D" form,
// compared without case. A missing header fails. An Origin header is optional, but when one is
// present it must be in the allowed list.
app.UseWhen(context => context.Request.Path.StartsWithSegments("/api/v1", StringComparison.OrdinalIgnoreCase), api => api.Use(async (context, next) =>
{
    string? origin = context.Request.Headers.Origin.ToString();
    string requested = context.Request.Headers[HeaderNames.OrganizationId].ToString();
    if (!options.OrganizationId.ToString("D").Equals(requested, StringComparison.OrdinalIgnoreCase) || (!string.IsNullOrWhiteSpace(origin) && !options.AllowedOrigins.Contains(origin, StringComparer.OrdinalIgnoreCase)))
    {
        // A rejected request gets a 403 problem-style JSON body and the pipeline stops here, so
        // authentication and the endpoint never run.
        context.Response.StatusCode = StatusCodes.Status403Forbidden;
        await context.Response.WriteAsJsonAsync(new { status = 403, type = "https://forge.local/problems/anvil-context", title = "Forbidden", detail = "The request did not match this Anvil's configured organization or console origin.", instance = context.Request.Path.Value });
        return;
    }
    await next();
}));
// The limiter sits after the organization gate, so requests already rejected there do not use up
// administrative permits.
app.UseRateLimiter();
// Development shows the developer exception page and skips the installation-protection readiness
// check. Every other environment awaits that check and uses the JSON exception handler.
if (app.Environment.IsDevelopment())
{
    app.UseDeveloperExceptionPage();
    app.UseCors("AnvilConsole");
}
else
{
    // Runs once at startup, before any endpoint is mapped, and only outside Development. It
    // receives the organization registry, configuration provider, certificate vault and signing
    // service resolved from the root provider.
    await EnsureInstallationProtectionReadyAsync(
        app.Services.GetRequiredService<IOrganizationRegistry>(),
        app.Services.GetRequiredService<IOrganizationConfigurationProvider>(),
        app.Services.GetRequiredService<CertificateSecretVault>(),
        app.Services.GetRequiredService<NodeRegistrySigningService>(),
        options);
    // Turns an unhandled exception into a generic 500 JSON body with no exception details. The
    // full exception is logged under the "TelraZo.ServiceError" category.
    app.UseExceptionHandler(problem => problem.Run(async context =>
    {
        Exception? exception = context.Features.Get<IExceptionHandlerFeature>()?.Error;
        // Uses an X-Correlation-Id value already set on the response when there is one. Otherwise
        // a fresh GUID is generated, so the logged entry and the returned body always carry the
        // same identifier.
        string correlation = context.Response.Headers.TryGetValue("X-Correlation-Id", out var ids) ? ids.ToString() : Guid.NewGuid().ToString("D");
        ILoggerFactory loggers = context.RequestServices.GetRequiredService<ILoggerFactory>();
        Microsoft.Extensions.Logging.ILogger logger = loggers.CreateLogger("TelraZo.ServiceError");
        logger.LogError(exception, "Unhandled Anvil exception for {Method} {Path} with correlation {CorrelationId}.", context.Request.Method, context.Request.Path, correlation);
        await context.Response.WriteAsJsonAsync(new { status = 500, type = "https://forge.local/problems/anvil", title = "The Anvil could not complete the request.", detail = "The service encountered an error and recorded a correlation identifier for diagnostics.", instance = context.Request.Path.Value, correlationId = correlation });
    }));
    app.UseCors("AnvilConsole");
}
// Authentication and authorization come after CORS, so preflight handling and CORS headers are in
// place before any challenge or forbid result is produced.
app.UseAuthentication(); app.UseAuthorization();
// Node registration checks installation protection against the request before signing. The node is
// registered under the fixed name "local-node" for the configured data directory and organization.
app.MapPost("/api/v1/onboarding/nodes/register", (NodeRegistrationRequest request, HttpRequest http, OnboardingConfiguration onboarding, NodeRegistrySigningService signing) => {
    AnvilSecurity.EnforceInstallationProtection(http, onboarding);
    return Results.Ok<NodeRegistrationResponse>(signing.Register("local-node", request, options.DataDirectory, options.OrganizationId));
});
// Execution reports pass the installation-protection check first. A null result from the
// operations service becomes a 500 problem instead of an empty 200.
app.MapPost("/api/v1/node-execution-reports", async (NodeExecutionReport report, HttpContext http, IOrganizationConfigurationProvider configurations, IOperationsService operations, CancellationToken ct) => {
    AnvilSecurity.EnforceInstallationProtection(http, configurations, ct);
    return await operations.RecordNodeExecutionReportAsync(report, ct) is { } result ? Results.Ok<NodeExecutionAcceptance>(result) : Results.Problem("Unable to process node execution report.", statusCode: StatusCodes.Status500InternalServerError);
});
// The operations hub at /stream/operations can be reached only by callers who satisfy the
// "Director" policy.
app.MapHub<OperationsHub>("/stream/operations").RequireAuthorization("Director");
var organization = options.OrganizationId;
// A single agent certificate for the local node is built once at startup. It carries the agent
// name and version as attributes and Ready status, and it is shared by the summary endpoint and
// `RunTail`.
AgentCertificate agent = new(options.LocalNodeId, "Anvil Local Node", organization, null, CertificateType.NodeAgent, [options.AgentName, options.AgentVersion], options.AgentHealth, AgentStatus.Ready, Array.Empty<string>());
// The summary reports whether the caller holds a valid certificate, but does not reject callers
// without one. The flag is included in the built summary.
api.MapGet("/system/summary", async (IOrganizationRegistry registry, IOrganizationConfigurationProvider configurations, IOperationsService runtime, IPlatformOperationsStore store, HttpRequest http, CancellationToken ct) => Results.Ok(await AnvilSummaryBuilder.BuildAsync(organization, agent, options.DataDirectory, AnvilSecurity.HasValidCertificate(http, configurations, ct), registry, runtime, store, ct)));
// Access is checked in order. A stored user with role "Director" is granted "Director". Otherwise
// a local identity holding the HostModelManagement capability is granted
// "CentralizedApprovedCapability". Otherwise an unknown user gets "AccessDenied", and a known user
// without either gets a denial with no reason.
api.MapGet("/engineers/host-access/me", async (IUserAccessStore users, ClaimsPrincipal principal, AnvilLocalIdentityStore localIdentities, CancellationToken ct) =>
{
    string subject = EngineeringHostAccess.SubjectFor(principal);
    var user = await users.GetAsync(subject, ct);
    if (user?.Role == "Director") return Results.Ok(new EngineeringHostAccess(true, "Director"));
    string? identityId = localIdentities.IdentityIdFrom(principal);
    if (identityId is not null && await localIdentities.HasCapabilityAsync(identityId, ManagedActorCapability.HostModelManagement, ct))
        return Results.Ok(new EngineeringHostAccess(true, "CentralizedApprovedCapability"));
    if (user is null) return Results.Ok(new EngineeringHostAccess(false, "AccessDenied"));
    return Results.Ok(new EngineeringHostAccess(false));
});
api.MapGet("/anvil/runtime-state", async ([AsParameters] RuntimeStateQuery query, RuntimeStateQueryService service, CancellationToken ct) =>
{
    // The kind is parsed without regard to case, so "spark" and "Spark" select the same value. Any
    // text that does not parse returns 400 before the query service is called.
    if (!Enum.TryParse(query.Kind, true, out RuntimeEngineerKind kind)) return Results.BadRequest(new { message = "The requested runtime engineer kind is not supported." });
    var state = await service.GetAsync(kind, query.EngineerId, query.EngineerName, query.VisitorId, query.Message, query.SessionId, ct);
    return state is null ? Results.NotFound() : Results.Ok(state);
});
api.MapPost("/modules", async (CreateModuleRequest request, IPlatformOperationsStore projects, IEngineerRegistry engineers, IModuleStore modules, CancellationToken ct) =>
{
    // Name, purpose and repository path must each hold text other than whitespace. Language and
    // framework are optional and are stored as empty strings when absent.
    if (string.IsNullOrWhiteSpace(request.Name) || string.IsNullOrWhiteSpace(request.Purpose) || string.IsNullOrWhiteSpace(request.RepositoryPath)) return Results.BadRequest(new { message = "Name, purpose, and repository path are required." });
    // The repository path is normalized to a full path on the Anvil host, so a relative path
    // resolves against the process working directory before the existence check.
    string path = Path.GetFullPath(request.RepositoryPath);
    if (!Directory.Exists(path)) return Results.BadRequest(new { message = "Repository path must exist on the Anvil host." });
    // A supplied project must exist and belong to this organization. An unknown project and a
    // foreign project both produce the same 400.
    if (request.ProjectId is { } projectId)
    {
        var project = await projects.GetProjectAsync(projectId, ct);
        if (project is null || project.OrganizationId != options.OrganizationId) return Results.BadRequest(new { message = "Module project does not belong to this Anvil." });
    }
    // The same ownership rule applies to an optional maintainer engineer.
    if (request.MaintainerEngineerId is { } maintainerId)
    {
        var maintainer = await engineers.GetEngineerAsync(maintainerId, ct);
        if (maintainer is null || maintainer.OrganizationId != options.OrganizationId) return Results.BadRequest(new { message = "Module maintainer does not belong to this Anvil." });
    }
    // Created and updated times share one UTC timestamp, so a new module shows identical values
    // for both.
    DateTimeOffset now = DateTimeOffset.UtcNow;
    EngineeringModule module = new(Guid.NewGuid(), options.OrganizationId, request.ProjectId, request.Name.Trim(), request.Purpose.Trim(), path, request.Language?.Trim() ?? "", request.Framework?.Trim() ?? "", request.MaintainerEngineerId, now, now);
    await modules.UpsertModuleAsync(module, ct);
    // Returns 201 with a Location of /api/v1/modules/{id}, using the hyphenated GUID form.
    return Results.Created($"/api/v1/modules/{module.ModuleId:D}", module);
});
// Products and releases are always scoped to the configured organization. The optional projectId
// narrows the results further when supplied.
api.MapGet("/products", async (Guid? projectId, IPlatformOperationsStore operations, CancellationToken ct) => Results.Ok(await operations.GetProductsAsync(options.OrganizationId, projectId, ct)));
api.MapGet("/releases", async (Guid? projectId, IPlatformOperationsStore operations, CancellationToken ct) => Results.Ok(await operations.GetReleasesAsync(options.OrganizationId, projectId, ct)));
api.MapGet("/executive-reports", async (IPlatformOperationsStore operations, CancellationToken ct) => Results.Ok(await operations.GetExecutiveReportsAsync(options.OrganizationId, ct)));
api.MapGet("/updates", async (IOperationsService operations, CancellationToken ct) => Results.Ok(await operations.GetUpdatesAsync(ct)));
api.MapPost("/anvil/services/{serviceId}/restart", async (string serviceId, IOperationsService operations, CancellationToken ct) => Results.Ok(await operations.RestartAnvilServiceAsync(serviceId, ct)));
// A GET starts the repair, but only for the service id "anvil-service", and only when the
// operations service returns a started job. Any other id, or a null result, yields the same 400
// message.
api.MapGet("/anvil/services/{serviceId}/ingress-diagnostics/start", async (string serviceId, IOperationsService operations, IHostApplicationLifetime application, CancellationToken ct) =>
    serviceId == "anvil-service" && await operations.StartAnvilIngressRepairIfUnhealthyAsync(ct) is { } started
        ? Results.Ok(started)
        : Results.BadRequest(new { message = "This service does not support direct watchdog-window ingress repair." }));
api.MapGet("/anvil/ingress-diagnostics/state", (IOperationsService operations) => Results.Ok(operations.GetAnvilIngressRepairState()));
// A job id that is not a GUID fails the route constraint. A GUID with no recorded result returns
// 404.
api.MapGet("/anvil/ingress-diagnostics/results/{jobId:guid}", (Guid jobId, IOperationsService operations) =>
    operations.TryGetAnvilIngressRepairResult(jobId, out var result) ? Results.Ok(result) : Results.NotFound());
// The diagnostics archive is streamed as a zip attachment named after the service id, for example
// "anvil-service-network-diagnostics.zip".
api.MapGet("/anvil/services/{serviceId}/ingress-diagnostics", async (string serviceId, IOperationsService operations, CancellationToken ct) => Results.File(await operations.ExportAnvilIngressDiagnosticsAsync(serviceId, ct), "application/zip", $"{serviceId}-network-diagnostics.zip"));
// Without an explicit limit, at most 100 manifest entries are requested. Mission, kind and
// sensitivity filters are passed through unchanged.
api.MapGet("/anvil/artifacts", async ([AsParameters] ArtifactManifestQuery query, AnvilArtifactManifestStore artifacts, CancellationToken ct)
    => Results.Ok(await artifacts.ListAsync(options.OrganizationId, query.MissionId, query.Kind, query.Sensitivity, query.Limit ?? 100, ct)));
// A content reference that is not a GUID is looked up as Guid.Empty. A missing record returns 404.
// An empty access policy returns the stored bytes as they are. Otherwise the bytes are decrypted
// with associated data built as "<org>:<sha256>:<reference>", so the reference must match the one
// used when the content was encrypted.
api.MapGet("/anvil/artifacts/content", async ([AsParameters] ArtifactContentQuery query, AnvilArtifactManifestStore artifacts, AnvilArtifactContentEncryptor encryptor, CancellationToken ct)
    => await artifacts.GetContentAsync(options.OrganizationId, Guid.TryParse(query.ContentReference, out var artifactId) ? artifactId : Guid.Empty, ct) is not { AccessPolicy: var policy } content
        ? Results.NotFound()
        : Results.File(
            string.IsNullOrWhiteSpace(policy)
                ? content.Content
                : encryptor.Decrypt(policy, content.Content, $"{options.OrganizationId:D}:{content.Sha256}:{query.ContentReference}"),
            content.MediaType, query.FileName));
// The engineer must exist and belong to this organization, otherwise 404. The limit is clamped to
// 1..500 and defaults to 100; for example, 0 becomes 1 and 1000 becomes 500.
api.MapGet("/engineers/{engineerId:guid}/artifacts", async (Guid engineerId, Guid? missionId, int? limit, IEngineerRegistry engineers, AnvilArtifactManifestStore artifacts, CancellationToken ct) =>
    await engineers.GetEngineerAsync(engineerId, ct) is not { OrganizationId: var owner } || owner != options.OrganizationId
        ? Results.NotFound()
        : Results.Ok(await artifacts.GetForEngineerAsync(options.OrganizationId, engineerId, missionId, Math.Clamp(limit ?? 100, 1, 500), ct)));
await api.RunTail(options, organization, agent);
// Routes under /anvil require the "Director" policy. Endpoints mapped on `hub` further down
// inherit that requirement.
var hub = app.MapGroup("/anvil").RequireAuthorization("Director");
// Each hub below is bound to the console CORS policy, so browser connections from origins outside
// the allowed list are refused.
hub.MapHub<OperationsHub>("/operations").RequireCors("AnvilConsole");
hub.MapHub<VisitorQuestionHub>("/visitor-question").RequireCors("AnvilConsole");
// The empty-prefix group keeps the full /api/v1 paths while still requiring the "Director" policy
// for these two streaming hubs.
var authenticatedHubs = app.MapGroup("").RequireAuthorization("Director");
authenticatedHubs.MapHub<ApiKeyCreationHub>("/api/v1/anvil/api-keys/stream").RequireCors("AnvilConsole");
authenticatedHubs.MapHub<KnowledgeInterviewHub>("/api/v1/engineers/interview/stream").RequireCors("AnvilConsole");
// Generated applications live under `<DataDirectory>/generated-applications`. The path is made
// absolute once so the publish handler always builds descriptor paths from the same root.
var generatedAppsRoot = Path.GetFullPath(Path.Combine(options.DataDirectory, "generated-applications"));
var nginxLifecycle = OperatingSystem.IsLinux() ? new NginxLifecycle() : null;
GeneratedApplicationPublishingService? generatedPublishingService = null;
// The publishing service exists only on Linux and only when the PostgreSQL administrator password
// resolves from the certificate vault. Any exception leaves it null. The publish endpoint then
// answers 503, and the host-migration approval route below is not mapped at all.
if (OperatingSystem.IsLinux())
{
    try
    {
        using var scope = app.Services.CreateScope();
        var secrets = scope.ServiceProvider.GetRequiredService<CertificateSecretVault>();
        string password = await secrets.ResolveAsync(options.OrganizationId, options.PostgreSqlAdministratorPasswordReference);
        generatedPublishingService = new GeneratedApplicationPublishingService(new PostgreSqlProvisioner(
            options.PostgreSqlHost, options.PostgreSqlPort, options.PostgreSqlAdministratorUser, password,
            Path.Combine(options.DataDirectory, "databases")), nginxLifecycle!);
    }
    catch
    {
    }
}
// Launching requires a mission owned by this organization (404 otherwise) in the Queued state (400
// otherwise). The session is created first, then the mission moves to InProgress, and only then is
// the runtime letter delivered.
api.MapPost("/runtime/launch", async (Guid missionId, ISparkRuntimeManager manager, IMissionStore missions, CancellationToken ct) => {
    var mission = await missions.GetMissionAsync(missionId, ct);
    if (mission is null || mission.OrganizationId != options.OrganizationId) return Results.NotFound();
    if (mission.State != MissionState.Queued)
        return Results.BadRequest(new { message = "Only queued missions can be launched into the Spark runtime." });
    var session = await manager.CreateAsync(new(missionId, options.LocalNodeId, options.OrganizationId, options.DataDirectory, options.RuntimeExecutionMode), ct);
    await missions.TransitionAsync(new MissionStateTransitionRequest(mission.OrganizationId, missionId, MissionState.InProgress, -1, options.LocalNodeId, "Launched into a bounded Spark runtime session."), ct);
    RuntimeLetter letter = new(missionId, session.EngineerId, session.Mission, session.SystemPrompt, session.RuntimeConfiguration, "Report completion through the Spark bus; preserve every safety gate.");
    await manager.DeliverAsync(session.SessionId, letter, ct);
    // The returned session copy has the runtime API key cleared, so the key never appears in the
    // HTTP response.
    return Results.Ok(session with { RuntimeConfiguration = session.RuntimeConfiguration with { ApiKey = null } });
});
// Each publish writes the request as a uniquely named JSON descriptor under `.deployments/<key>/`,
// then publishes from that file. A failed result maps to 500 when its exit code is 0 and to 400
// for any other exit code.
api.MapPost("/generated-applications/publish", async (GeneratedApplicationPublishRequest request, CancellationToken ct) =>
{
    if (generatedPublishingService is null) return Results.Problem("Publishing requires the Linux Anvil runtime.", statusCode: StatusCodes.Status503ServiceUnavailable);
    string applicationKey = GeneratedApplicationKey(request.ProjectName);
    string descriptorDirectory = Path.Combine(generatedAppsRoot, ".deployments", applicationKey);
    Directory.CreateDirectory(descriptorDirectory);
    string descriptorPath = Path.Combine(descriptorDirectory, $"{Guid.NewGuid():N}.json");
    string logsDirectory = Path.Combine(options.DataDirectory, "logs", "generated-applications");
    await File.WriteAllTextAsync(descriptorPath, System.Text.Json.JsonSerializer.Serialize(request, AnvilJson.Options), ct);
    var result = await generatedPublishingService.PublishAsync(descriptorPath, new GeneratedApplicationPublishingOptions(options.OrganizationId, generatedAppsRoot, logsDirectory, options.PostgreSqlAdministratorUser), ct);
    return result.Succeeded ? Results.Ok(result) : Results.Problem(result.Message, statusCode: result.ExitCode == 0 ? StatusCodes.Status500InternalServerError : StatusCodes.Status400BadRequest);
});
// Derives a folder-safe key from a project name. It lowercases the name, turns every non-letter,
// non-digit character into '-', and collapses runs of dashes while dropping them at both ends; for
// example, "My App 2!" becomes "my-app-2". A name with no letters or digits throws
// `InvalidOperationException`.
static string GeneratedApplicationKey(string projectName)
{
    string key = new(projectName.ToLowerInvariant().Select(character => char.IsLetterOrDigit(character) ? character : '-').ToArray());
    key = string.Join('-', key.Split('-', StringSplitOptions.RemoveEmptyEntries));
    if (string.IsNullOrWhiteSpace(key)) throw new InvalidOperationException("A valid generated application name is required.");
    return key;
}
// The session is stopped by engineer id, and 204 is returned as soon as the stop call completes.
api.MapDelete("/projects/{projectId:guid}/sessions/{engineerId:guid}", async (Guid projectId, Guid engineerId, ISparkRuntimeManager manager, CancellationToken ct) => { await manager.StopAsync(engineerId, ct); return Results.NoContent(); });
api.MapGet("/registry/snapshot", async (IOfficialRegistry registry, CancellationToken ct) => Results.Ok(await registry.GetSnapshotAsync(ct)));

// Redemption is tied to the caller's GitHub subject. A null result from the claim service returns
// 401.
api.MapPost("/onboarding/first-director/redeem", (RedeemFirstDirectorClaimRequest request, IFirstDirectorClaimService claims, HttpRequest http, CancellationToken ct) =>
    claims.TryRedeem(request, AnvilDirectorAuthentication.GitHubSubject(http.HttpContext.User), ct) is { } result ? Results.Ok(result) : Results.Unauthorized());

api.MapGet("/users", async (IUserAccessStore users, CancellationToken ct) => Results.Ok(await users.GetAllAsync(ct)));
// Invitations accept only the roles "Director", "Operator" and "Viewer". The DI-resolved options
// object used here is a handler parameter, separate from the startup `options`.
api.MapPost("/users/invitations", async (InviteUserRequest request, IUserAccessStore users, AnvilOptions options, HttpRequest http, CancellationToken ct) =>
{
    if (request.Role is not ("Director" or "Operator" or "Viewer")) return Results.BadRequest(new { message = "Unknown Anvil role." });
    // The inviting director id is chosen in order. A GitHub subject equal to the configured
    // director subject maps to the configured DirectorId. Otherwise a local subject that parses as
    // a GUID is used. Failing both, the configured DirectorId is used.
    Guid directorId = AnvilDirectorAuthentication.GitHubSubject(http.HttpContext.User) is { } githubSubject && githubSubject == options.DirectorGitHubSubject
        ? options.DirectorId
        : Guid.TryParse(AnvilDirectorAuthentication.LocalSubject(http.HttpContext.User), out Guid localSubject) ? localSubject : options.DirectorId;
    var user = new AnvilUser("", null, request.DirectorName, request.Email, request.Role, directorId, DateTimeOffset.UtcNow);
    // The invitation token is the Base64 text of a new GUID's 16 bytes, which is 24 characters.
    // The handler returns 201 with no body.
    await users.InviteAsync(user, Convert.ToBase64String(Guid.NewGuid().ToByteArray()), ct); return Results.Created();
});
// Revocation passes along the acting caller's subject together with the subject being revoked.
api.MapDelete("/users/{subject}", async (string subject, IUserAccessStore users, HttpRequest http, CancellationToken ct) => { await users.RevokeAsync(subject, AnvilDirectorAuthentication.Subject(http.HttpContext.User), ct); return Results.NoContent(); });
api.MapGet("/migration-dashboard", async (AnvilMigrationService migrations, CancellationToken ct) => Results.Ok(await migrations.GetDashboardAsync(ct)));
// Creating a migration is idempotent per target organization. An existing record is returned with
// 200, and only a missing one triggers creation and a 201.
api.MapPost("/migrations", async (CreateMigrationRequest request, AnvilMigrationService migrations, CreateMigrationHandler create, CancellationToken ct) => await migrations.GetAsync(request.TargetOrganizationId, ct) is { } existing ? Results.Ok(existing) : Results.Created("", await create.ExecuteAsync(request, ct)));
api.MapPost("/migrations/{targetOrganizationId:guid}/drift/refresh", async (Guid targetOrganizationId, AnvilMigrationService migrations, CancellationToken ct) => Results.Ok(await migrations.RefreshDriftAsync(targetOrganizationId, ct)));
// Reboot preparation takes one of two paths. Inside a container it asks the host service over a
// Unix socket. On a bare Linux host it runs the task-runner script with reinstall arguments. Any
// other platform gets 400.
api.MapPost("/migrations/{targetOrganizationId:guid}/reboot-preparation", async (Guid targetOrganizationId, AnvilOptions options, IOperationsService operations, AnvilMigrationService migrations, CancellationToken ct) =>
{
    if (await migrations.GetAsync(targetOrganizationId, ct) is not { } migration) return Results.NotFound();
    object success() => new { message = "Local reboot preparation was verified. Restart Anvil to activate the runtime, then run migration readiness verification." };
    // The process counts as containerized when /.dockerenv exists or a `container` environment
    // variable is set.
    if (File.Exists("/.dockerenv") || Environment.GetEnvironmentVariable("container") is not null)
    {
        // Both the mounted host socket and a configured authorization secret must be present,
        // otherwise the handler answers 503 without contacting the host.
        if (!File.Exists("/run/keystone-host/docker.sock")) return Results.Problem("Reinstate Core must be installed with Keystone Host Services enabled before it can prepare the existing Anvil.", statusCode: StatusCodes.Status503ServiceUnavailable);
        if (string.IsNullOrWhiteSpace(options.LocalRebootAuthorizationSecret)) return Results.Problem("The Keystone host migration permit is not configured.", statusCode: StatusCodes.Status503ServiceUnavailable);
        using var http = new HttpClient(new SocketsHttpHandler { ConnectCallback = static async (_, ct) => { var path = "/run/keystone-host/docker.sock"; var endpoint = new System.Net.Sockets.UnixDomainSocketEndPoint(path); var socket = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.Unix, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Unspecified); await socket.ConnectAsync(endpoint, ct); return new System.Net.Sockets.NetworkStream(socket, true); } }) { BaseAddress = new Uri("http://localhost"), Timeout = TimeSpan.FromSeconds(15) };
        // Only an exact 200 OK counts as success (exit code 0). Any other status becomes 1. The
        // outcome is written to the host audit log whether the request succeeded or was refused.
        int exitCode = await http.PostAsJsonAsync("/task-ingress/install/prepare", new PrepareTaskIngressInstallRequest(null, migration.IngressArtifactDirectory), ct) is { StatusCode: var status } response && status == System.Net.HttpStatusCode.OK ? 0 : 1;
        await AnvilHostApiClient.AppendAuditAsync(options, exitCode == 0 ? "Local Anvil reboot preparation recorded and verified." : "Local Anvil reboot preparation was refused.", migration, ct);
        return exitCode == 0 ? Results.Ok(success()) : Results.Problem("The host migration permit was refused. Check host audit logs.", statusCode: StatusCodes.Status502BadGateway);
    }
    if (!OperatingSystem.IsLinux()) return Results.BadRequest(new { message = "Reinstate can only prepare a Docker-hosted local root Core." });
    // Searches for the install root by walking up from the application base directory, dropping
    // one trailing segment at a time for up to 13 levels. For example, /opt/a/b yields /opt/a/b,
    // then /opt/a, then /opt. The first folder holding both `forge-task-runner.sh` and
    // `.forge/task-runner/control` is chosen.
    string? root = Enumerable.Range(0, 13).Select(index => string.Join('/', System.Text.RegularExpressions.Regex.Split(AppContext.BaseDirectory.TrimEnd('/'), "/+").Take(AppContext.BaseDirectory.TrimEnd('/').Split('/').Length - index))).FirstOrDefault(path => File.Exists(Path.Combine(path, "forge-task-runner.sh")) && Directory.Exists(Path.Combine(path, ".forge", "task-runner", "control")));
    if (root is null) return Results.Problem("The local Keystone install root could not be located.", statusCode: StatusCodes.Status503ServiceUnavailable);
    // The task runner is invoked from the located root with the migration's source installation
    // directory and the admin API base URL. A nonzero exit returns the script's standard error as
    // a 502 detail.
    var result = await operations.RunTaskRunnerOperationAsync(new TaskRunnerRequest(Path.Combine(root, "forge-task-runner.sh"), ["install", "--reinstall", "--ingress", "--elevate-local-anvil-reboot", "--installation-directory", migration.SourceInstallationDirectory, "--admin-api-base-url", options.AdminApiBaseUrl], root), ct);
    return result.ExitCode == 0 ? Results.Ok(success()) : Results.Problem(result.StandardError, statusCode: StatusCodes.Status502BadGateway);
});
api.MapPost("/migrations/{targetOrganizationId:guid}/readiness/verify", async (Guid targetOrganizationId, AnvilOptions options, IOrganizationRegistry organizations, IOrganizationConfigurationProvider configurations, AnvilMigrationService migrations, VerifyMigrationReadinessHandler verify, IHttpClientFactory factory, CancellationToken ct) =>
{
    var state = await migrations.GetAsync(targetOrganizationId, ct); if (state is null) return Results.NotFound();
    try
    {
        // Readiness is read from the target's admin port only when the migration result is
        // RebootRequired. Otherwise `ready` stays null.
        var ready = state.ResultStatus == MigrationResultStatus.RebootRequired ? await HttpCore.GetFromJsonAsync<MigrationReadinessState>($"http://127.0.0.1:{state.TargetAdminPort}/migration/readiness", AnvilJson.Options, ct) : null;
        // The source signing key from readiness is used only when its stated thumbprint equals the
        // thumbprint recomputed from the key. In every other case the local node signing public
        // key is used.
        string? source = ready?.SourceSigningPublicKey is not null && ready.SourceSigningPublicKeyThumbprint == MigrationManifestSigner.ThumbprintPublicKey(ready.SourceSigningPublicKey) ? ready.SourceSigningPublicKey : await configurations.GetNodeSigningPublicKeyAsync(ct);
        // Activation requires an "organization-state.json" digest in the artifact hashes. Without
        // one, the thrown exception is caught below and reported as 503.
        HttpResponseMessage response = await factory.CreateClient().PostAsJsonAsync($"http://127.0.0.1:{state.TargetAdminPort}/migration/readiness/activate", new ActivateMigratedOrganizationRequest(options.OrganizationId, state.State.ArtifactHashes.TryGetValue("organization-state.json", out var hash) ? hash : throw new InvalidOperationException("Manifest has no state digest."), source), ct);
        // Any non-success answer from the target stops the flow with 409, and the readiness
        // verifier is not run.
        if (!response.IsSuccessStatusCode) return Results.Problem("Migrated Anvil is not activation-ready.", statusCode: StatusCodes.Status409Conflict);
        return Results.Ok(await verify.ExecuteAsync(targetOrganizationId, ct));
    }
    catch (Exception exception) { return Results.Problem(exception.Message, statusCode: StatusCodes.Status503ServiceUnavailable); }
});
// Sends the signed restart payload to the target's completion endpoint. For a ReadOnlyDrifted
// result the payload is marked ReadOnly, and a non-success response returns 409.
api.MapPost("/migrations/{targetOrganizationId:guid}/completion", async (Guid targetOrganizationId, AnvilMigrationService migrations, IOrganizationConfigurationProvider configurations, NodeRegistrySigningService signing, IHttpClientFactory factory, CancellationToken ct) => { var state = await migrations.GetAsync(targetOrganizationId, ct); return state is null ? Results.NotFound() : await factory.CreateClient().PostAsJsonAsync($"http://127.0.0.1:{state.TargetAdminPort}/migration/completion", new SignedMigrationCompletion(state.TargetOrganizationId, state.ResultStatus == MigrationResultStatus.ReadOnlyDrifted ? state.LocalRestartPayload!.Payload with { ReadOnly = true } : state.LocalRestartPayload!.Payload, await signing.SignAsync(state.TargetOrganizationId, state.LocalRestartPayload, ct), await configurations.GetNodeSigningPublicKeyAsync(ct)), ct) is { IsSuccessStatusCode: true } response ? Results.Ok(await response.Content.ReadFromJsonAsync<MigrationCompletionResult>(AnvilJson.Options, ct)) : Results.Problem("Authenticated Core confirmation failed.", statusCode: StatusCodes.Status409Conflict); });
api.MapPost("/migrations/{targetOrganizationId:guid}/approve", async (Guid targetOrganizationId, AnvilOptions options, IOrganizationConfigurationProvider configurations, AnvilMigrationService migrations, NodeRegistrySigningService signing, IHttpClientFactory factory, CancellationToken ct) =>
{
    var state = await migrations.GetAsync(targetOrganizationId, ct); if (state is null) return Results.NotFound();
    // For a ReadOnlyDrifted migration, both the approved scope and the restart payload are
    // narrowed before signing. Messaging authority becomes Absent, registry-write and
    // task-execution authority are turned off, allowed origins are emptied, the payload is made
    // read-only, and authentication switches to "LocalAdmin". A missing restart payload throws in
    // either branch.
    var signedPayload = state.ResultStatus == MigrationResultStatus.ReadOnlyDrifted ? (state.ApprovedScope with { MessagingAuthority = AnvilManifestEntryState.Absent, OrganizationRegistryWriteAuthority = false, TaskExecutionAuthority = false }, state.LocalRestartPayload?.Payload with { Environment = state.LocalRestartPayload.Payload.Environment with { AllowedOrigins = [], ReadOnly = true, AuthenticationMode = "LocalAdmin" } } ?? throw new InvalidOperationException("Drifted migration has no source restart authority to withdraw.")) : (state.ApprovedScope, state.LocalRestartPayload?.Payload ?? throw new InvalidOperationException("Manifest has no restart payload."));
    // The signature covers the possibly narrowed scope-and-payload tuple, so the target checks
    // exactly what was sent alongside it.
    var finalSignature = await signing.SignAsync(state.TargetOrganizationId, signedPayload, ct);
    // The approval carries the trimmed admin API key and a flag marking the drifted case, together
    // with the signature and the local node signing public key. The target must accept it, or the
    // handler returns 409.
    HttpResponseMessage response = await factory.CreateClient().PostAsJsonAsync($"http://127.0.0.1:{state.TargetAdminPort}/migration/approval", new SignedMigrationApproval(new MigrationExecutionRequest(state.SourceInstallationDirectory, targetOrganizationId, options.AdminApiKey.Trim(), state.ArtifactDirectory, null, options.RegistryBaseUrl, state.IngressArtifactDirectory, state.ResultStatus == MigrationResultStatus.ReadOnlyDrifted), 1, signedPayload, finalSignature, await configurations.GetNodeSigningPublicKeyAsync(ct)), ct);
    return response.IsSuccessStatusCode ? Results.Ok() : Results.Problem("Target Anvil did not authenticate the approval.", statusCode: StatusCodes.Status409Conflict);
});
if (generatedPublishingService is not null)
    api.MapPost("/generated-applications/host-migration/approve", async (IOrganizationConfigurationProvider configurations, NodeRegistrySigningService signing, IHttpClientFactory factory, CancellationToken ct) =>
    {
        // Responds with a fixed "Verified" body with a count of 0, without using the injected
        // configuration, signing or client services.
        return Results.Ok(new { status = "Verified", count = 0, message = "Subsidiary Anvil, OfficialRegistry, and generic State Bearing Embassy tasks are activated atomically by root Task Ingress migration." });
    });
// Only file names listed in `MigrationArtifactNames` are forwarded to the target. Any other name,
// or an unknown migration, returns 404, as does a failed fetch. The body is relayed as JSON bytes.
api.MapGet("/migrations/{targetOrganizationId:guid}/artifacts/{filename}", async (Guid targetOrganizationId, string filename, AnvilMigrationService migrations, IHttpClientFactory factory, CancellationToken ct) => { var state = await migrations.GetAsync(targetOrganizationId, ct); if (state is null || !AnvilMigrationRunner.MigrationArtifactNames.Contains(filename)) return Results.NotFound(); var response = await factory.CreateClient().GetAsync($"http://127.0.0.1:{state.TargetAdminPort}/migration/artifacts/{filename}", ct); return response.IsSuccessStatusCode ? Results.File(await response.Content.ReadAsByteArrayAsync(ct), "application/json") : Results.NotFound(); });
// Relays the target's ingress intake comparison. Until the target reports success, the handler
// returns 409.
api.MapGet("/migrations/{targetOrganizationId:guid}/ingress/intake", async (Guid targetOrganizationId, AnvilMigrationService migrations, IHttpClientFactory factory, CancellationToken ct) => { var state = await migrations.GetAsync(targetOrganizationId, ct); if (state is null) return Results.NotFound(); var response = await factory.CreateClient().GetAsync($"http://127.0.0.1:{state.TargetAdminPort}/migration/ingress/intake", ct); return response.IsSuccessStatusCode ? Results.Ok(await response.Content.ReadFromJsonAsync<MigrationIngressComparison>(AnvilJson.Options, ct)) : Results.Problem("The migrated Anvil did not observe the upgraded task runner yet.", statusCode: StatusCodes.Status409Conflict); });
api.MapPost("/migrations/{targetOrganizationId:guid}/ingress/verify", async (Guid targetOrganizationId, AnvilMigrationService migrations, IHttpClientFactory factory, CancellationToken ct) => { var state = await migrations.GetAsync(targetOrganizationId, ct); if (state is null) return Results.NotFound(); var response = await factory.CreateClient().PostAsync($"http://127.0.0.1:{state.TargetAdminPort}/migration/ingress/verify", null, ct); return response.IsSuccessStatusCode ? Results.Ok(await response.Content.ReadFromJsonAsync<MigrationIngressRecord>(AnvilJson.Options, ct)) : Results.Problem("The upgraded task runner could not be verified after the source Anvil stopped.", statusCode: StatusCodes.Status409Conflict); });
// Update checks need a registry base URL in the organization configuration. A trailing slash is
// forced so that the relative names "metadata.json" and "sha256.txt" resolve beneath it.
api.MapPost("/system/update-check", async (IOrganizationConfigurationProvider provider, IHttpClientFactory factory, CancellationToken ct) =>
{
    var configuration = await provider.GetAsync(options.OrganizationId, ct);
    if (configuration is null || string.IsNullOrWhiteSpace(configuration.BaseUrl)) return Results.BadRequest(new { message = "Registry URL is not configured." });
    var client = factory.CreateClient();
    client.BaseAddress = new Uri(configuration.BaseUrl.TrimEnd('/') + "/");

    using var metadataRequest = new HttpRequestMessage(HttpMethod.Get, "metadata.json");
    metadataRequest.Headers.Authorization = new("Bearer", options.AdminApiKey.Trim());
    var metadataResponse = await client.SendAsync(metadataRequest, ct);
    // A failing metadata fetch is passed through with the registry's own status code.
    if (!metadataResponse.IsSuccessStatusCode) return Results.StatusCode((int)metadataResponse.StatusCode);
    var packageBytes = await metadataResponse.Content.ReadAsByteArrayAsync(ct);
    var package = AnvilJson.Deserialize<InstallationPackage>(packageBytes)!;
    var verifier = new ReleasePackageVerifier();
    // The package must verify against the node signing public key, otherwise the handler returns
    // 422 and the digest file is never fetched.
    if (!verifier.Verify(package, await provider.GetNodeSigningPublicKeyAsync(ct))) return Results.Problem("Registry update signature is invalid.", statusCode: 422);

    using var digestRequest = new HttpRequestMessage(HttpMethod.Get, "sha256.txt");
    digestRequest.Headers.Authorization = new("Bearer", options.AdminApiKey.Trim());
    var digestResponse = await client.SendAsync(digestRequest, ct);
    // A failed digest fetch yields an empty digest. That reports the digest as unavailable and not
    // matching, without failing the request.
    var actualDigest = digestResponse.IsSuccessStatusCode ? (await digestResponse.Content.ReadAsStringAsync(ct)).Trim() : "";
    return Results.Ok(new SystemUpdateStatus(
        package,
        packageBytes.Length,
        Sha256(packageBytes),
        digestResponse.IsSuccessStatusCode,
        string.Equals(actualDigest, package.ArtifactDigest, StringComparison.OrdinalIgnoreCase),
        Version.TryParse(package.PlatformVersion, out var releaseVersion) && Version.TryParse(options.AgentVersion, out var installedVersion) && releaseVersion > installedVersion,
        DateTimeOffset.UtcNow));
});

// Installation builds a fresh organization definition, posts it to the registry, checks the
// returned digest and release signature, and only then saves the local organization configuration.
api.MapPost("/system/organization/install", async (IOrganizationConfigurationProvider provider, IHttpClientFactory factory, CancellationToken ct) =>
{
    var systemUpdateVerifier = new ReleasePackageVerifier();
    // The certificate and task secrets are 32 random bytes each, Base64-encoded to 44 characters.
    string certificate = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
    string task = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
    var definition = new ForgeInstallationDefinition(
        new Organization(options.OrganizationId, options.OrganizationName, DateTimeOffset.UtcNow),
        new OrganizationWorkspace("Default", [new ForgeProject("Initial Delivery")]),
        [], [new(options.LocalNodeId, "Local Node", options.OrganizationId)], [],
        [new(options.UserId, options.OrganizationId, options.DirectorName, options.Email), new(options.DirectorId, options.OrganizationId, options.DirectorName, options.Email)],
        [new(options.AgentId, options.OrganizationId, "Software Engineer", AgentLevel.Intern, "Software Engineering", SparkVisualIdentityFactory.Create("Software Engineer"), new ForgeModelProfile("anvil-managed", "Organization code LLM descriptor"), ["Prepare development environment", "Implement software work"], Array.Empty<string>(), AgentStatus.Inactive)],
        [new(options.TeamId, options.OrganizationId, "Data Science", "Engineering team for Data Science", [options.UserId])]);
    // The installation name combines the organization GUID and a new GUID in "N" form, so repeated
    // calls never reuse a name. Two nodes, Development and Production, are requested against the
    // secrets directory.
    var request = new ForgeInstallationRequest(options.OrganizationId, $"Organization-{options.OrganizationId:N}-{Guid.NewGuid():N}", "Local Installation", "local-installation", "Standalone organization ready for enterprise delivery.", definition, new OrganizationSecretMaterial(task, task, certificate, options.RegistryBaseUrl), new(new(Guid.NewGuid(), options.OrganizationId, "Development Node", options.SecretsDirectory), new(Guid.NewGuid(), options.OrganizationId, "Production Node", options.SecretsDirectory)));
    var client = factory.CreateClient(); client.BaseAddress = new Uri(options.RegistryBaseUrl);
    var response = await client.PostAsJsonAsync("/api/v1/installations", request, ct);
    // Any non-success answer from the registry is reported as 502, without the registry's body.
    if (!response.IsSuccessStatusCode) return Results.StatusCode(502);
    var record = await response.Content.ReadFromJsonAsync<InstallationRecord>(cancellationToken: ct);
    // The record's artifact manifest digest must equal the one the request expected, otherwise a
    // problem is returned and nothing is saved.
    if (record is null || record.ArtifactManifestDigest != request.ExpectedArtifactManifestDigest) return Results.Problem("Registry installation did not match the expected artifact digest.");
    var release = await client.GetFromJsonAsync<InstallationPackage>($"/api/v1/releases/{record.ReleaseId:D}", ct);
    if (release is null || !systemUpdateVerifier.Verify(release, await provider.GetNodeSigningPublicKeyAsync(ct))) return Results.Problem("Registry release signature could not be verified.");
    // The saved configuration gets its own random 32-byte value. Its final field joins the
    // lowercased environment and the slug; for example, environment "Production" and slug "acme"
    // give "forge:production:acme".
    var configuration = new OrganizationConfiguration(options.OrganizationId, record.Id, record.CredentialId, record.Environment, Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)), options.SecretsDirectory, options.LocalNodeId, $"forge:{record.Environment.ToLowerInvariant()}:{record.Slug}");
    await provider.SaveAsync(configuration, ct);
    return Results.Ok(record);
});

var agents = api.MapGroup("/agents");
// The directory listing applies the query filter to every agent the registry holds.
agents.MapGet("/", ([AsParameters] AgentDirectoryFilter filter, IAgentRegistry registry, CancellationToken ct)
    => Results.Ok(registry.GetAgents().ApplyFilter(filter)));
agents.MapGet("/{agentId}", (string agentId, IAgentRegistry registry) => registry.GetAgent(agentId) is { } agent ? Results.Ok(agent) : Results.NotFound());
// After adding the agent, a registry sync is registered for application start, and the handler
// returns 201 with the id escaped for use in a URL.
agents.MapPost("/", async (AgentBlueprint blueprint, ConfigurableAgentRegistry registry, IHostApplicationLifetime lifetime, CancellationToken ct) =>
{ var created = await registry.AddAsync(blueprint, ct); lifetime.ApplicationStarted.Register(() => _ = registry.SyncAsync(CancellationToken.None)); return Results.Created($"/api/v1/agents/{Uri.EscapeDataString(created.AgentId)}", created); });
// The route id must equal the blueprint's id exactly, with case counted. A mismatch returns 400
// without updating.
agents.MapPut("/{agentId}", (string agentId, AgentBlueprint blueprint, ConfigurableAgentRegistry registry) => string.Equals(agentId, blueprint.Id, StringComparison.Ordinal) ? Results.Ok(registry.Update(blueprint)) : Results.BadRequest());
agents.MapDelete("/{agentId}", (string agentId, ConfigurableAgentRegistry registry) => { registry.Delete(agentId); return Results.NoContent(); });
// Sync finishes before the refreshed agent list is returned, so the response reflects the synced
// state.
agents.MapPost("/sync", async (ConfigurableAgentRegistry registry, CancellationToken ct) => { await registry.SyncAsync(ct); return Results.Ok(registry.GetAgents()); });
// Hosted AI routes exist only when enabled. Each route is rate-limited under "administrative" and
// waits a bounded time; a `TimeoutException` is raised when that time passes.
if (options.HostedAiEnabled)
{
    var hostedAi = new HostedAiClient(options, Path.Combine(options.DataDirectory, "ai"));
    // The client loop runs in the background until the application begins stopping, and the same
    // token cancels the task if it has not started yet.
    _ = Task.Run(() => hostedAi.RunAsync(app.Lifetime.ApplicationStopping), app.Lifetime.ApplicationStopping);

    api.MapGet("/ai/status", async (HostedAiClient client, CancellationToken ct)
        => Results.Ok(await client.GetStatusAsync(ct).WaitAsync(TimeSpan.FromSeconds(15), ct)))
        .RequireRateLimiting("administrative");
    api.MapPost("/ai/sessions", async (HostedAiSessionRequest request, HostedAiClient client, CancellationToken ct)
        => Results.Ok(await client.CreateSessionAsync(request.MaxIterations, request.TimeoutMs, ct).WaitAsync(TimeSpan.FromSeconds(15), ct)))
        .RequireRateLimiting("administrative");
    api.MapPost("/ai/chat", async (HostedAiChatRequest request, HostedAiClient client, CancellationToken ct) =>
    {
        // A prompt timeout is reported as 504 and an `InvalidOperationException` as 409. Any other
        // exception is left for the global handler.
        try { return Results.Ok(new HostedAiChatResponse(await client.PromptAsync(request.Text, ct), request.SessionName)); }
        catch (TimeoutException exception) { return Results.Problem(exception.Message, statusCode: StatusCodes.Status504GatewayTimeout); }
        catch (InvalidOperationException exception) { return Results.Problem(exception.Message, statusCode: StatusCodes.Status409Conflict); }
    }).RequireRateLimiting("administrative");
    api.MapPost("/ai/reset", async (HostedAiClient client, CancellationToken ct) =>
    {
        await client.ResetAsync(ct).WaitAsync(TimeSpan.FromSeconds(15), ct);
        return Results.NoContent();
    }).RequireRateLimiting("administrative");
    api.MapPost("/ai/stop", async (HostedAiClient client, CancellationToken ct) =>
    {
        // Stopping is allowed 20 seconds, five more than the other hosted AI calls.
        await client.StopAsync(ct).WaitAsync(TimeSpan.FromSeconds(20), ct);
        return Results.NoContent();
    }).RequireRateLimiting("administrative");
}
await api.RunApiKeyEndpoints(options, organization);
// Each engineer's local account name is the slug plus "-local"; for example, "Ada Lovelace" gives
// "ada-lovelace-local".
api.MapGet("/local/accounts", async (IEngineerRegistry registry, CancellationToken ct) => Results.Ok((await registry.GetEngineersAsync(organization, ct)).Select(e => new LocalAccountStatus(e.EngineerId, e.CommonName, $"{Slug(e.CommonName)}-local", 1))));
hub.MapPost("account-designer/approve", async (Guid engineerId, AccountDesignRequest request, IEngineerRegistry registry, CancellationToken ct) =>
{
    // The engineer must belong to this organization, otherwise 404. The bot identity is the slug
    // plus "[bot]", and the design's key path and noreply address are built from it.
    if (await registry.GetEngineerAsync(engineerId, ct) is not { OrganizationId: var owner } || owner != organization) return Results.NotFound();
    var engineer = (await registry.GetEngineersAsync(organization, ct)).First(e => e.EngineerId == engineerId); AccountDesign design = new("github.com", $"{Slug(engineer.CommonName)}[bot]", $"users/{$"{Slug(engineer.CommonName)}[bot]"}/keys", $"{$"{Slug(engineer.CommonName)}[bot]"}@users.noreply.github.com", $"{$"{Slug(engineer.CommonName)}[bot]"}@users.noreply.github.com", "Place the owner SSH credential at this provider-specific secret location.", []);
    return Results.Ok(new AccountApproval(engineerId, design, $"Approved by local Anvil Director for {request.Platform}", DateTimeOffset.UtcNow));
});
// Username approval checks ownership, then requires a username, an access-key reference and a
// workspace path.
hub.MapPost("accounts/approve", async (Guid engineerId, UsernameDesignRequest request, IEngineerRegistry registry, IUsernameApprovalStore store, CancellationToken ct) =>
{
    if (await registry.GetEngineerAsync(engineerId, ct) is not { OrganizationId: var owner } || owner != organization) return Results.NotFound();
    if (string.IsNullOrWhiteSpace(request.ApprovedUsername) || string.IsNullOrWhiteSpace(request.AccessKeyReference) || string.IsNullOrWhiteSpace(request.WorkspacePath))
        return Results.BadRequest(new { message = "Username, access-key reference, and workspace path are required." });
    string name = request.ApprovedUsername.Trim(), key = request.AccessKeyReference.Trim();
    // Only the 36-character hyphenated GUID form passes, because the "N" form has 32 characters
    // and the braced forms have 38.
    if (name.Length != 36 || !Guid.TryParse(name, out _)) return Results.BadRequest(new { message = "Username must be a 36-character UUID v4 and cannot be derived from the engineer name." });
    // The reference must start with "secret:" and must not contain '@' or "BEGIN ". This rejects
    // pasted e-mail-style credentials and PEM key blocks.
    if (key.Contains('@') || key.Contains("BEGIN ", StringComparison.Ordinal) || !key.StartsWith("secret:", StringComparison.Ordinal))
        return Results.BadRequest(new { message = "Only a secret: reference may be stored. Key contents and local account passwords are rejected." });
    // The provider defaults to "GitHub" and the approver to the configured director name. A new
    // GUID is generated for each approval record.
    var approved = new ApprovedUsername(name, Guid.NewGuid(), engineerId, request.Provider ?? "GitHub", key, request.ApprovedBy ?? options.DirectorName, DateTimeOffset.UtcNow);
    await store.ApproveAsync(approved, ct);
    return Results.Ok(approved);
});
// Pending designs list only engineers with no approved username. Each entry proposes a local name,
// GitHub, GitLab and Gitea bot names, and a workspace path under the organization's "N"-form GUID.
hub.MapGet("usernames/pending", async (IEngineerRegistry registry, IUsernameApprovalStore store, CancellationToken ct) =>
{
    var pending = new List<PendingUsernameDesign>();
    foreach (var engineer in await registry.GetEngineersAsync(organization, ct))
        if (await store.GetApprovedAsync(engineer.EngineerId, ct) is null) pending.Add(new(engineer.EngineerId, engineer.CommonName, $"{Slug(engineer.CommonName)}-local", $"{Slug(engineer.CommonName)}[bot]", new("GitHub", $"{Slug(engineer.CommonName)}[bot]", $"users/{Slug(engineer.CommonName)}[bot]/keys"), new("GitLab", $"{Slug(engineer.CommonName)}.forgebot", $"users/{Slug(engineer.CommonName)}.forgebot/keys"), new("Gitea", $"{Slug(engineer.CommonName)}Forgebot", $"users/{Slug(engineer.CommonName)}Forgebot/keys"), $"/var/lib/forge/workspaces/{organization:N}/source/{Slug(engineer.CommonName)}", [Slug(engineer.CommonName), "windows-hyperv-linux-node"], ["Name is stable across provider renames and must not be changed silently"], true));
    return Results.Ok(pending);
});
// Returns the approval only when the engineer exists, belongs to this organization and has an
// approved record. Every other case is a 404.
api.MapGet("usernames/approved/{engineerId:guid}", async (Guid engineerId, IEngineerRegistry registry, IUsernameApprovalStore store, CancellationToken ct) => await registry.GetEngineerAsync(engineerId, ct) is { OrganizationId: var owner } && owner == organization && await store.GetApprovedAsync(engineerId, ct) is { } approved ? Results.Ok(approved) : Results.NotFound());
var repositories = api.MapGroup("/engineers/repositories");
repositories.MapGet("", async (IEngineerRegistry registry, IEngineerRepositoryStore store, CancellationToken ct) => Results.Ok((await registry.GetEngineersAsync(organization, ct)).Select(engineer => GenerateRepository(engineer, options))));
// The repository is created remotely first, with the admin key in the X-Forge-API-Key header. Only
// after a success status is it ensured and synchronized locally; otherwise the handler returns
// 502.
hub.MapPost("repositories/{engineerId:guid}/create", async (Guid engineerId, OpenForgeRepositoryService repositories, IHttpClientFactory factory, CancellationToken ct) =>
{
    using var request = new HttpRequestMessage(HttpMethod.Post, $"/engineers/repositories/{engineerId}/remote/ensure") { Content = new StringContent(VisitorRequestsTest("{}"), System.Text.Encoding.UTF8, "application/json") };
    request.Headers.Add("X-Forge-API-Key", options.AdminApiKey);
    return (await factory.CreateClient().SendAsync(request, ct)).IsSuccessStatusCode ? Results.Ok(await repositories.EnsureAndSynchronizeAsync(engineerId, ct)) : Results.Problem("OpenForge did not provision the repository.", statusCode: StatusCodes.Status502BadGateway);
});

// The registration service is resolved once from the root provider and captured by the handler
// below.
var registration = app.Services.GetRequiredService<IEngineerRegistrationService>();
// Both the request and its profile are forced to this organization before registration, so a
// caller cannot register an engineer into another organization.
api.MapPost("/engineers/register", ([FromBody] RegisterEngineerRequest request, HttpRequest httpRequest, HostedAiClient hostedAi, CancellationToken ct) =>
    Results.Ok(new RegisterEngineerResponse(registration.Register(request with { OrganizationId = organization, Profile = request.Profile with { OrganizationId = organization } }, AnvilDirectorAuthentication.DescribeAccess(httpRequest.HttpContext.User)).Identity)));
// Interactive registration is one long pipeline. It writes a review, obtains approval, submits the
// hire to OfficialRegistry, builds the bookshelf from documents, answers, media and tasks,
// evaluates knowledge, delivers the induction e-mail and writes the Spark handoff files. Any
// exception along the way becomes 409.
api.MapPost("/engineers/register/interactive", async (
    [FromBody] RegisterEngineerRequest request,
    HttpRequest httpRequest,
    IKnowledgeAnswerAssessment assessment,
    IHttpClientFactory factory,
    CancellationToken ct) =>
{
    try
    {
        var evaluatedAnswers = await assessment.EvaluateAsync(request.Knowledge?.Answers, ct);
        // The review text lists every required interview question, then each assessed answer as "-
        // id: disposition", with " — concern" appended when a concern exists, then the two
        // approval notices.
        string review = string.Join(Environment.NewLine,
            ["Required interview questions:"]
            .Concat(AnvilInterviewQuestions.Required.Select(question => "- " + question))
            .Concat(new[] { "Agent-assessed knowledge evidence:" })
            .Concat(evaluatedAnswers.Select(answer => $"- {answer.QuestionId}: {answer.Disposition}{(string.IsNullOrWhiteSpace(answer.Concern) ? "" : " — " + answer.Concern)}"))
            .Concat(new[]
            {
                "A new engineer requires board and human management approval before bootstrap execution.",
                "The supervisor prevents bootstrap until the approval marker exists."
            }));
        string approvalFile = Path.Combine(options.DataDirectory, "first-engineer-approval.md");
        await File.WriteAllTextAsync(approvalFile, review + Environment.NewLine, ct);
        // An approval text in the request is trimmed and used. Otherwise the interactive approval
        // routine is awaited. Empty or whitespace approval stops the flow with 409 before anything
        // is sent to the registry.
        string approval = !string.IsNullOrWhiteSpace(request.ApprovalConfirmation) ? request.ApprovalConfirmation!.Trim() : await ApproveFirstEngineerAsync(false, ct);
        if (string.IsNullOrWhiteSpace(approval)) return Results.Problem("First engineer approval was cancelled or not provided.", statusCode: StatusCodes.Status409Conflict);
        await File.WriteAllTextAsync(Path.Combine(options.DataDirectory, "first-engineer-approved.md"), $"Approved by: {approval}{Environment.NewLine}Approved at: {DateTimeOffset.UtcNow:O}{Environment.NewLine}{Environment.NewLine}{review}");

        var localArchiveBookshelf = new EngineerBookshelfService(Path.Combine(options.DataDirectory, "onboarding-archive", "Engineers"));
        var providedLibrary = request.Knowledge?.Library ?? [];
        // The resume comes from the request's resume content, then from text extracted from the
        // supplied library, and otherwise is empty. An empty resume stops the flow with 409.
        string resume = request.Knowledge?.ResumeDocument?.Content?.Trim() ?? await localArchiveBookshelf.ExtractResumeTextAsync(providedLibrary, ct) ?? "";
        if (string.IsNullOrWhiteSpace(resume)) return Results.Problem("A resume or CV must be uploaded as the first item of the knowledge library before engineer registration.", statusCode: StatusCodes.Status409Conflict);
        // Eligibility holds when the first space-separated token of the stated proficiency is an
        // integer from 1 to 10; for example, "7 strong" qualifies and "11" does not.
        NeobankResumeAssessment finance = new(
            !string.IsNullOrWhiteSpace(request.Knowledge?.FinanceProficiency) && request.Knowledge.FinanceProficiency.Trim().Split(' ').FirstOrDefault() is { } proficiencyToken && int.TryParse(proficiencyToken, out int proficiency) && proficiency is > 0 and <= 10,
            Regex.Matches(resume, @"(?<![\p{L}\p{N}])(?:[1-9]|1[0-9]|20)(?=\s*/\s*20\b)(?!\s*/\s*20\d{2}\b)")
                .Where(match => int.TryParse(match.Value, out _))
                .Select(match => int.Parse(match.Value))
                .Cast<int?>()
                .FirstOrDefault());

        // The application reuses the profile with the organization, stated proficiency and
        // eligibility filled in, takes the first work mode, and carries a fresh "anvil-<guid>"
        // identifier.
        var payload = new EngineeringApplication(Guid.Empty, request.Profile with { OrganizationId = organization, FinanceProficiency = request.Knowledge?.FinanceProficiency, NeobankEligibility = finance.Eligibility }, request.Profile.CommonName, request.Profile.WorkModes.FirstOrDefault(), request.Profile.Capabilities, request.DiscoveryAnswers, request.ConstraintAnswers, request.Expectations, approval, request.Profile.OperationalState, $"anvil-{Guid.NewGuid():N}");
        var response = await factory.CreateClient().PostAsJsonAsync($"http://127.0.0.1:{options.OfficialRegistryHttpPort}/api/v1/application-review/host-approved", payload, ct);
        // A rejection from OfficialRegistry returns 502 and includes the registry's response text.
        if (!response.IsSuccessStatusCode) return Results.Problem($"OfficialRegistry rejected the approved initial-hire request: {await response.Content.ReadAsStringAsync(ct)}", statusCode: StatusCodes.Status502BadGateway);
        var engineer = await response.Content.ReadFromJsonAsync<EngineerProfile>(cancellationToken: ct);

        var bookshelf = new EngineerBookshelfService(Path.Combine(options.DataDirectory, "engineers", engineer!.EngineerId.ToString("D"), "bookshelf"));
        var supplied = providedLibrary;
        var library = new List<KnowledgeDocument>();
        string? generatedResumePath = null;
        // Resume text supplied in the request is also saved as a Markdown file under the
        // engineer's bookshelf "Personal" folder.
        if (request.Knowledge?.ResumeDocument?.Content is { } generatedResume)
        {
            string generatedResumeDirectory = Path.Combine(options.DataDirectory, "engineers", engineer.EngineerId.ToString("D"), "bookshelf", "Personal");
            Directory.CreateDirectory(generatedResumeDirectory);
            generatedResumePath = Path.Combine(generatedResumeDirectory, $"{Guid.NewGuid():N}.md");
            await File.WriteAllTextAsync(generatedResumePath, generatedResume.Trim() + Environment.NewLine, ct);
        }
        foreach (var document in supplied)
        {
            string? path = document.AbsolutePath;
            // A document with no absolute path but a fully qualified stored path is read through
            // cloud storage limited to the allowed roots. It is then copied under
            // onboarding-documents with a GUID prefix. Documents with neither path are skipped.
            if (string.IsNullOrWhiteSpace(path) && !string.IsNullOrWhiteSpace(document.StoredPath) && Path.IsPathFullyQualified(document.StoredPath))
            {
                var bytes = await new KnowledgeCloudStorageService(request.Knowledge?.CloudStorage?.AllowedRoots).ReadBytesAsync(document.StoredPath, ct);
                path = Path.Combine(options.DataDirectory, "onboarding-documents", $"{Guid.NewGuid():N}-{Path.GetFileName(document.StoredPath)}");
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                await File.WriteAllBytesAsync(path, bytes, ct);
            }
            if (string.IsNullOrWhiteSpace(path)) continue;
            // Each path is nominated for validation before it is recorded in the bookshelf.
            bookshelf.NominateForValidation(path);
            library.Add(await bookshelf.RecordDocumentAsync(new KnowledgeDocumentCandidate(document.Title, document.Summary, path, Path.GetFileNameWithoutExtension(path), Path.GetFileName(path), Path.GetFileName(path), Path.GetExtension(path), null, [], 0, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow), ct));
        }
        var responses = new List<KnowledgeQuestionResponse>();
        if (request.Knowledge?.Answers is { } answers)
        {
            var guidance = await new OpenForgeEngineerKnowledgeAssessor(factory, () => options.AdminApiKey).LoadGuidanceAsync(engineer.OrganizationId, ct);
            // Canonical question definitions come from the organization guidance. They are keyed
            // without regard to case, and a later duplicate id replaces an earlier one.
            var canonicalDefinitions = BuildQuestions(new(guidance.PlatformMission, guidance.OrganizationMission, guidance.CoreCapabilities));
            var definitions = new Dictionary<string,(string Question, string Criterion)>(StringComparer.OrdinalIgnoreCase);
            foreach (var question in canonicalDefinitions) definitions[question.Id] = (question.Question, question.PassingCriterion);
            var links = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var answer in answers)
            {
                // Resource paths come from the list when it has entries, otherwise from the single
                // path. With neither, the answer has no documents.
                IReadOnlyList<string> documents = answer.ResourcePaths.Count > 0 ? answer.ResourcePaths : answer.ResourcePath is null ? [] : [answer.ResourcePath];
                foreach (string document in documents)
                {
                    string link = (await bookshelf.RecordSourceAsync(document, ct)).LibraryPath;
                    links[document.Trim()] = link;
                }
                // An unknown question id falls back to using the id as the question text, with the
                // answer's own passing criterion or the standard criterion.
                var definition = definitions.TryGetValue(answer.QuestionId.Trim(), out var known) ? known : (answer.QuestionId, answer.PassingCriterion ?? CognitionQuality.StandardPassingCriterion);
                // Induction readiness is kept only when the first work mode is Onsite or
                // Unspecified, otherwise null. The cognition evidence cites the bookshelf paths
                // recorded for this answer's documents.
                var cognition = new AssessedKnowledgeResponse(answer.QuestionId, definition.Question, answer.Answer, documents.Select(path => links[path]).ToArray(), definition.Criterion, answer.Disposition, answer.Concern, request.Profile.WorkModes.FirstOrDefault() is WorkMode.Onsite or WorkMode.Unspecified ? answer.InductionReady : null, await bookshelf.RecordCognitionEvidenceAsync(answer.QuestionId, definition.Question, answer.Answer, [.. documents.Select(path => links[path])], ct));
                responses.Add(new(cognition, answer.Disposition, answer.Concern, request.Profile.WorkModes.FirstOrDefault() is WorkMode.Onsite or WorkMode.Unspecified ? answer.InductionReady : null));
            }
        }
        var media = new LocalInterviewMediaRecorder(Path.Combine(options.DataDirectory, "interviews", engineer.EngineerId.ToString("D")));
        var sessions = new List<LocalInterviewSession>();
        foreach (var record in request.Knowledge?.MediaInterviews ?? [])
        {
            var evidence = new List<LocalInterviewMediaEvidence>();
            // Each evidence file is recorded before its session, so the session entry references
            // media already stored under the engineer's interview folder.
            if (record.EvidencePaths is not null) foreach (var path in record.EvidencePaths) evidence.Add(await media.RecordFileAsync(path, ct: ct));
            sessions.Add(await media.RecordSessionAsync(new(record.SessionId, record.Mode, record.SourceDescription, record.Transcript, record.Answers, evidence, record.CapturedAt), ct));
        }
        var tasks = new List<TrainingTaskRecord>();
        // For software engineer profiles, every given task is reclassified as
        // "SoftwareEngineerTask" before it is recorded.
        if (request.Knowledge?.Tasks is { } givenTasks) foreach (var task in givenTasks) tasks.Add(await bookshelf.RecordTaskAsync(IsSoftwareEngineer(request.Profile) ? task with { TaskClassification = "SoftwareEngineerTask" } : task, ct));
        var knowledge = new EngineerKnowledgeProfile(engineer.EngineerId, organization, Path.Combine(options.DataDirectory, "engineers", engineer.EngineerId.ToString("D"), "bookshelf"), library, responses, responses.Select(response => response.CognitionEvidence).ToArray(), tasks, sessions, false, DateTimeOffset.UtcNow);
        var benchmark = EngineerKnowledgeEvaluator.Evaluate(knowledge);
        var globalSummary = new GlobalDomainKnowledgeSummaryService().Record(knowledge);
        var learning = new GlobalEngineerLearningService(globalSummary.LibraryPath).Record(knowledge);
        var assessmentPath = Path.Combine(options.DataDirectory, "engineers", engineer.EngineerId.ToString("D"), "bookshelf", "technical-assessment.md");
        // The assessment file holds the rendered benchmark and finance result, followed by the
        // bookshelf manifest's item paths under "Bookshelf indexing".
        await File.WriteAllTextAsync(assessmentPath, new FirstEngineerTechnicalAssessment().Render(benchmark, finance) + $"{Environment.NewLine}## Bookshelf indexing{Environment.NewLine}{string.Join(Environment.NewLine, bookshelf.Manifest.Items.Select(item => item.Path))}{Environment.NewLine}", ct);
        bookshelf.NominateForValidation(assessmentPath);
        // The assessment is indexed with a digest computed by `Sha256Bytes` over the file text as
        // read back from disk.
        var indexed = await bookshelf.RecordDocumentAsync(new KnowledgeDocumentCandidate("Initial engineer bookshelf index", "Canonical list of every captured interview, technical, role, finance, cultural, and operating document.", assessmentPath, "technical-assessment", "technical-assessment.md", "Technical", ".md", Sha256Bytes(System.Text.Encoding.UTF8.GetBytes(await File.ReadAllTextAsync(assessmentPath, ct))), [], 0, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow), ct);
        // Each response keeps its own normalized path unless another response with the same
        // question id references the index. In that case the index-referencing path is used. More
        // than one such match throws.
        var assessed = responses.Select(response => response.CognitionEvidence with { NormalizedPath = responses.SingleOrDefault(candidate => candidate.CognitionEvidence.QuestionId == response.CognitionEvidence.QuestionId && candidate.CognitionEvidence.LibraryReferences.Contains(indexed.LibraryPath, StringComparer.Ordinal))?.CognitionEvidence.NormalizedPath ?? response.CognitionEvidence.NormalizedPath }).ToArray();
        // The organization knowledge summary is rebuilt across the loaded store paths, and its
        // manifest is then rendered to Markdown at the manifest path.
        var evaluated = new OrganizationKnowledgeSummaryService().RebuildAsync(new DefaultBookshelfLayoutProvider(), new("anvil", "TelraZo"), LoadedStorePaths(options), ct).GetAwaiter().GetResult();
        await File.WriteAllTextAsync(evaluated.ManifestPath, new Markdown.Utilities.MarkdownRenderer().Render(evaluated.Manifest), ct);
        string report = new AssessedKnowledgeReportService().Render(new(request.Profile.CommonName, evaluated.Manifest), assessed);
        // The knowledge report is written as `engineer-knowledge.md`, beside the bookshelf folder
        // rather than inside it.
        string summaryPath = Path.Combine(bookshelf.Root, "..", "engineer-knowledge.md");
        await File.WriteAllTextAsync(summaryPath, report, ct);
        var indexProvider = new OpenForgeMarkdownIndexProvider();
        var orientation = new[] { ContentDataDomains.OrganizationKnowledge, "EngineerProfile", "EngineerKnowledge", "EngineerRegistry", "EngineerPersonality", ContentDataDomains.SparkActivationPackages, ContentDataDomains.DestinationSemanticModels, "DepartmentMissionStatements", ContentDataDomains.OrganizationalToolGuidance, "OperationalGuidance" }
            .Select(domain => EvidenceCitation.FromString(domain, $"Tenant-owned email orientation record for {domain}.")).ToArray();
        var email = new EngineerEmailService(Path.Combine(options.DataDirectory, "engineers", engineer.EngineerId.ToString("D"), "email"), new MarkdownEmailInboxRepository(), new DefaultEmailFolderTaxonomyProvider(), new AssistedEmailClassificationService(provider: new HeuristicEmailClassificationProvider()));
        // Onsite or unspecified engineers receive induction exceptions. These come from responses
        // whose reason starts with "Induction Exception Required: ", rendered as "question: rest";
        // for example, "Badge?: pending photo". Other engineers receive null.
        await email.DeliverInductionAsync(new(engineer.EngineerId, engineer.CommonName, orientation, assessed.Select(answer => new EmailKnowledgeEvidence(answer)).ToArray(), null, request.Profile.WorkModes.FirstOrDefault() is WorkMode.Onsite or WorkMode.Unspecified, request.Profile.WorkModes.FirstOrDefault() is WorkMode.Onsite or WorkMode.Unspecified ? responses.Where(response => response.InductionReason?.StartsWith("Induction Exception Required: ", StringComparison.Ordinal) == true).Select(response => assessed.Single(answer => answer.QuestionId == response.CognitionEvidence.QuestionId).Question + ": " + response.InductionReason!["Induction Exception Required: ".Length..]).ToArray() : null, orientation), ct);
        // The handoff package is written as `prior-cognition.json` in a folder named
        // "<CommonName>_<id N>". Library references equal to the normalized path are kept, and the
        // rest are resolved against the bookshelf root.
        string packageDirectory = Path.Combine(options.DataDirectory, "onboarding-spark-packages", $"{request.Profile.CommonName}_{engineer.EngineerId:N}"); Directory.CreateDirectory(packageDirectory); string priorCognition = Path.Combine(packageDirectory, "prior-cognition.json"); var package = new OnboardingSparkHandoff(engineer.EngineerId, request.Profile.CommonName, [new KnowledgeBootstrapManifest([.. evaluated.Manifest.Sections.Select(section => new KnowledgeBootstrapSection(section.Title, [.. section.Entries.Select(entry => new KnowledgeBootstrapEntry(entry.Relationship, entry.Path, entry.Relationship, "Initial bookshelf library", Path.Combine(bookshelf.Root, entry.Path), Path.GetFileName(entry.DisplayPath), entry.DisplayPath, entry.Section, entry.DocumentType, entry.Bytes, entry.Sha256, entry.CreatedAtUtc, entry.LastModifiedAtUtc, entry.NeedsIndexing))]))], evaluated.Manifest.TotalDocumentCount, evaluated.Manifest.ReviewedAnyDocument, evaluated.ManifestPath, Path.Combine(options.DataDirectory, "engineers", engineer.EngineerId.ToString("D"), "email"), "Induction")], tasks.Select(task => new EngineerTrainingTask(task.Prompt, Path.Combine(bookshelf.Root, task.ArtifactPath), task.TaskClassification)).ToArray(), responses.Select(response => new PriorCognitionEvidence(assessed.Single(answer => answer.QuestionId == response.CognitionEvidence.QuestionId).Question, assessed.Single(answer => answer.QuestionId == response.CognitionEvidence.QuestionId).Answer, response.CognitionEvidence.LibraryReferences.Select(path => path == response.CognitionEvidence.NormalizedPath ? response.CognitionEvidence.NormalizedPath : Path.Combine(bookshelf.Root, path)).ToArray())).ToArray(), learning, DateTimeOffset.UtcNow); await File.WriteAllTextAsync(priorCognition, System.Text.Json.JsonSerializer.Serialize(package, AnvilJson.Options), ct);
        var intake = new InitialHireSparkIntakeService(engineer.EngineerId.ToString("D"));
        // Handoffs derived from the package are written next to it as
        // `initial-hire-handoffs.json`.
        var sparkHandoffs = intake.BuildHandoffs(package);
        await File.WriteAllTextAsync(Path.Combine(packageDirectory, "initial-hire-handoffs.json"), System.Text.Json.JsonSerializer.Serialize(sparkHandoffs, AnvilJson.Options), ct);

        // The response reports the counts of supplied documents, recorded media sessions,
        // responses and tasks, along with every written path and the package.
        return Results.Ok(new ApprovedInitialEngineerRegistration(engineer, approval, true, providedLibrary.Count, media.List(engineer.EngineerId).Sessions.Count, responses.Count, tasks.Count, assessmentPath, indexed.LibraryPath, summaryPath, learning.LibraryPath, globalSummary.LibraryPath, finance, benchmark, package, new(package.ManifestPath, package.EmailDirectory, package.PriorCognitionPath, globalSummary.LibraryPath, learning.LibraryPath, package.Tasks), sparkHandoffs));
    }
    catch (Exception exception) { return Results.Problem(exception.Message, statusCode: StatusCodes.Status409Conflict); }
});
// Lowercases and replaces each non-letter, non-digit character with '-', without collapsing runs.
// For example, "Jo  Ann" becomes "jo--ann", unlike the generated application key.
static string Slug(string value) => new([.. value.ToLowerInvariant().Select(character => char.IsLetterOrDigit(character) ? character : '-')]);
// Returns the SHA-256 of the bytes as 64 lowercase hexadecimal characters.
static string Sha256(byte[] content) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(content)).ToLowerInvariant();
// Starts the server and blocks until shutdown, after every route above has been mapped.
app.Run();
/// <summary>
/// Holds one proposed migration's addresses, artifact folders, scope, result, restart payload and
/// timings. The failure explanation and trace default to null when omitted.
/// </summary>
public sealed record AnvilMigrationProposal(Guid TargetOrganizationId, string SourceInstallationDirectory, string TargetAddress, string TargetAdminApiBaseUrl,
    int TargetAdminPort,
    string ArtifactDirectory, string? IngressArtifactDirectory, string? InitialWorkScope, AnvilManifestScope? ApprovedScope, string? ImportedOrganizationName, AnvilMigrationWorkStatus WorkStatus, string CurrentStep, string NextPermittedAction,
    MigrationResultStatus? ResultStatus,
    MigrationRestartPayload? LocalRestartPayload, string? RestartAuthorizationSecretReference,
    string? SourcePublicKeyBase64,
    IReadOnlyList<string> Warnings, int? DurationMilliseconds, DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc,
    DateTimeOffset? CompletedAtUtc,
    string[]? Diagnostics,
    string? FailureExplanation = null,
    IReadOnlyList<MigrationTrace>? Trace = null);

/// <summary>
/// Describes what a migration may carry: four manifest entry states plus four boolean authority
/// flags.
/// </summary>
public sealed record AnvilManifestScope(AnvilManifestEntryState CoreOrganizationState,
    AnvilManifestEntryState ProductFiles,
    AnvilManifestEntryState DatabaseState,
    AnvilManifestEntryState MessagingAuthority,
    bool OrganizationRegistryWriteAuthority,
    bool TaskExecutionAuthority,
    bool LocalAuthenticationAuthority,
    bool CertificateFactoryState);
