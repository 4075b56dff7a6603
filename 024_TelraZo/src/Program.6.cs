using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Net.Http;
using System.Net.Http.Json;
using TelraZo;
using Forge.CustomerPortal.Abstractions;
using Forge.Domain;
using Forge.EngineerRegistry.Abstractions;
using Forge.Licensing.Contracts;
using Forge.Messaging.Abstractions;
using Forge.NodeRegistry.Abstractions;
using Forge.Onboarding;
using Forge.Onboarding.Abstractions;
using Forge.Operations.Abstractions;
using Forge.Operations.Sqlite;
using Forge.OrganizationRegistry.Abstractions.Configuration;
using Forge.Registries.Sqlite;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Primitives;
using Microsoft.IdentityModel.Tokens;
using Serilog;

var options = AnvilOptions.Load();
// This flag writes the configuration stamp, prints its path and exits before any web host is
// built.
if (args.Contains("--stamp-configuration", StringComparer.OrdinalIgnoreCase))
{
    var path = OrganizationConfiguration.StampDefaultDataDirectory(options.DataDirectory, false);
    Console.WriteLine(path);
    return;
}

var builder = WebApplication.CreateBuilder(args);
if (options.IsWindowsService)
{
    builder.Host.UseWindowsService(static options => options.ServiceName = "TelraZo");
}

builder.Host.UseSerilog((context, services, configuration) => configuration
    .MinimumLevel.Information()
    .WriteTo.Console()
    .WriteTo.File(Path.Combine(options.DataDirectory, "logs", "anvil-.log"), rollingInterval: RollingInterval.Day));
builder.Services.AddProblemDetails();
builder.Services.AddSingleton(options);
builder.Services.AddSingleton<IMessageBus, InMemoryMessageBus>();
builder.Services.AddSingleton<IForgeEventPublisher, ForgeEventPublisher>();
builder.Services.AddSingleton<ForgeSignalRRealtimePublisher>();
builder.Services.AddSingleton<IForgeRealtimePublisher>(services => services.GetRequiredService<ForgeSignalRRealtimePublisher>());
builder.Services.AddSingleton<IForgeRealtimeSubscriber>(services => services.GetRequiredService<ForgeSignalRRealtimePublisher>());
builder.Services.AddSignalR();
builder.Services.AddRateLimiter(rateLimiterOptions =>
{
    rateLimiterOptions.AddFixedWindowLimiter("anvil-events", limiter =>
    {
        // Each window admits 240 requests per minute, with up to 20 more queued before further
        // requests are rejected.
        limiter.PermitLimit = 240; limiter.Window = TimeSpan.FromMinutes(1); limiter.QueueLimit = 20;
    });
});
// Multipart and raw body limits are both raised to 5 GiB (5 × 1024³ bytes); the two must change
// together or the lower one applies.
builder.Services.Configure<FormOptions>(static o => o.MultipartBodyLengthLimit = 5L * 1024 * 1024 * 1024);
builder.WebHost.ConfigureKestrel(static kestrel =>
{
    kestrel.Limits.MaxRequestBodySize = 5L * 1024 * 1024 * 1024;
});
builder.Services.AddOrganizationConfiguration(options.DataDirectory);
builder.Services.AddSentinelConfigurationStore(options.RegistryPath);
builder.Services.AddSingleton<AnvilUserAccessStore>();
var npm = new HttpClient { BaseAddress = new Uri(options.NodeBaseUrl) };
// Each request to the node controller closes its connection afterwards.
npm.DefaultRequestHeaders.ConnectionClose = true;
builder.Services.AddSingleton<INpmAdministrationClient>(_ =>
    new ProxyManagerAdministrationClient(npm, options.NodeSharedKey));
builder.Services.AddOrganizationRegistry(Path.Combine(options.DataDirectory, "organization.sqlite"));
var encryptionKeySecretPath = Path.Combine(options.DataDirectory, "anvil.dek.protectedkey");
builder.Services.AddSingleton(new AnvilPasswordProtector(encryptionKeySecretPath));
builder.Services.Configure<EmailDeliveryOptions>(config =>
{
    config.SmtpHost = Environment.GetEnvironmentVariable("FORGE_SMTP_HOST") ?? string.Empty;
    // A missing or non-numeric port falls back to 587.
    config.SmtpPort = int.TryParse(Environment.GetEnvironmentVariable("FORGE_SMTP_PORT"), out var smtpPort) ? smtpPort : 587;
    // Only "1", "true" or "yes" enable STARTTLS; an unset variable defaults to enabled, and any
    // other value such as "TRUE" disables it.
    config.UseStartTls = (Environment.GetEnvironmentVariable("FORGE_SMTP_STARTTLS") ?? "true") is "1" or "true" or "yes";
    config.Username = Environment.GetEnvironmentVariable("FORGE_SMTP_USERNAME") ?? string.Empty;
    config.PasswordProtectedPath = Environment.GetEnvironmentVariable("FORGE_SMTP_PASSWORD_PATH")
                                   ?? Path.Combine(options.DataDirectory, "smtp-password.protectedkey");
    // A temporary service provider is built here only to read the protector's key path.
    config.KeyProtectedPath = builder.Services.BuildServiceProvider().GetRequiredService<AnvilPasswordProtector>().Path;
    config.FromAddress = Environment.GetEnvironmentVariable("FORGE_SMTP_FROM_ADDRESS") ?? string.Empty;
    config.FromDisplayName = Environment.GetEnvironmentVariable("FORGE_SMTP_FROM_NAME") ?? "TelraZo";
    config.TemplateDirectory = Path.Combine(options.DataDirectory, "email-templates");
    config.PortalBaseUri = Environment.GetEnvironmentVariable("FORGE_PORTAL_BASE_URI") ?? string.Empty;
});
builder.Services.AddAnvilUserAccess();
builder.Services.AddLicenseAuthority();
builder.Services.AddSignedLicensePackageOffer();
builder.Services.AddCustomerPortal();
builder.Services.AddPlatformOperations(Path.Combine(options.DataDirectory, "operations.sqlite"));
builder.Services.AddVendorClaims();
builder.Services.AddScoped<CustomerPortalServices>();
builder.Services.AddScoped<ICustomerEmailDelivery, AnvilCustomerEmailDelivery>();
builder.Services.AddScoped<ISmtpAdministration, AnvilSmtpAdministration>();
builder.Services.AddScoped<Forge.Registries.Abstractions.IEncryptedConfigurationStore>(_ =>
    new AnvilEncryptedConfigurationStore(options.RegistryPath, new AnvilPasswordProtector(encryptionKeySecretPath)));
builder.Services.AddScoped<IUserAdministration, AnvilUserAdministration>();
builder.Services.AddScoped<AnvilIdentityContext>();
builder.Services.AddScoped<Forge.Notifications.Abstractions.IEmailNotificationPublisher>(_ =>
    new Forge.Registries.Sqlite.SqliteEmailOutbox(options.RegistryPath));
builder.Services.AddNpmConfiguration();
builder.Services.AddNpmConfigurationDeliveryTransport();
builder.Services.AddScoped<INpmAdministration>(services => new AnvilNpmAdministrationService(
    services.GetRequiredService<INpmConfigurationRepository>(),
    services.GetRequiredService<INpmConfigurationDeliveryTransport>(),
    services.GetRequiredService<INpmAdministrationClient>(),
    services.GetRequiredService<Forge.Registries.Abstractions.IEncryptedConfigurationStore>(),
    options.OrganizationId.ToString("D", System.Globalization.CultureInfo.InvariantCulture)));
builder.Services.AddEngineerOnboarding();
builder.Services.AddSingleton<IFoundryArtifactStore>(new LocalFoundryArtifactStore(Path.Combine(options.DataDirectory, "foundry")));
builder.Services.AddSingleton<INpmPackagePublisher>(services => new NpmPackagePublisher(
    new HttpClient(),
    options.NodeBaseUrl,
    options.NodeSharedKey));

builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
    .AddJwtBearer(jwt =>
    {
        // Keeps claim names as issued, so "sub" stays the name claim instead of being mapped to a
        // long claim type.
        jwt.MapInboundClaims = false;
        jwt.Events = new JwtBearerEvents
        {
            OnMessageReceived = context =>
            {
                // Browsers cannot set headers on the SignalR connection, so the hub path also
                // accepts the token from the access_token query string; a header token still wins.
                if (string.IsNullOrWhiteSpace(context.Token) &&
                    context.HttpContext.Request.Path.StartsWithSegments("/anvil-events"))
                {
                    var access = context.Request.Query["access_token"];
                    if (!StringValues.IsNullOrEmpty(access))
                    {
                        context.Token = access.ToString();
                    }
                }

                return Task.CompletedTask;
            }
        };
        jwt.TokenValidationParameters = new TokenValidationParameters
        {
            ValidateIssuer = true, ValidIssuer = options.Issuer,
            ValidateAudience = true, ValidAudience = options.Audience,
            ValidateIssuerSigningKey = true,
            IssuerSigningKey = new SymmetricSecurityKey(options.SigningKey),
            NameClaimType = JwtRegisteredClaimNames.Sub, RoleClaimType = ClaimTypes.Role,
            ValidateLifetime = true
        };
    });
builder.Services.AddAuthorization(policies => policies.AddPolicy("director", policy =>
    policy.RequireRole("engineering-director", "EngineeringDirector")));

var app = builder.Build();
app.UseSerilogRequestLogging();
app.UseAuthentication();
app.UseAuthorization();
// The limiter runs after authentication so the hub's window applies to authenticated connections
// as well.
app.UseRateLimiter();
app.MapHub<ForgeEventsHub>("/anvil-events").RequireRateLimiting("anvil-events");

var api = app.MapGroup("/api/v1").RequireAuthorization("director");
// This root endpoint is reachable without a token although the group requires the director policy.
api.MapGet("", () => new {
    service = "TelraZo",
    version = options.Version,
    organizationId = options.OrganizationId,
    mothershipUrl = options.MothershipUrl,
    nodeControllerUrl = options.NodeBaseUrl,
    operationsDataPath = Path.Combine(options.DataDirectory, "operations.sqlite"),
    configurationStampPath = Path.Combine(options.DataDirectory, "anvil.json"),
    encryptionKeySecretPresent = File.Exists(Path.Combine(options.DataDirectory, "anvil.dek.protectedkey")),
    registryPath = options.RegistryPath,
    directorId = options.DirectorId
}).AllowAnonymous();

api.MapGet("/integrations/npm", async (INpmAdministration govern, CancellationToken ct) =>
        Results.Ok(await govern.GetRegistryAsync(ct)))
    .WithName("GetAnvilNpmIntegration");

api.MapPut("/integrations/npm", async (SaveNpmRegistryRequest request, System.Security.Claims.ClaimsPrincipal user,
        INpmAdministration govern, CancellationToken ct) =>
{
    var actor = AnvilRequestContext.Require(user);
    return Results.Ok(await govern.SaveRegistryAsync(request, actor.DisplayName, ct));
}).WithName("SaveAnvilNpmIntegration");

api.MapPost("/integrations/npm/deliver", async (INpmAdministration govern, CancellationToken ct) =>
        Results.Ok(await govern.DeliverPendingAsync(ct)))
    .WithName("DeliverAnvilNpmIntegration");

// Releases of other organizations are reported as not found rather than forbidden.
api.MapGet("/module-releases/{releaseCandidateId:guid}/reviews", async (Guid releaseCandidateId, IModuleStore modules, CancellationToken ct) =>
{
    var release = await modules.GetReleaseCandidateAsync(releaseCandidateId, ct);
    return release is not null && release.OrganizationId == options.OrganizationId
        ? Results.Ok(await modules.GetPlatformReviewsAsync(releaseCandidateId, ct))
        : Results.NotFound();
});

api.MapPost("/module-releases/{releaseCandidateId:guid}/reviews", async (
    Guid releaseCandidateId,
    CreatePlatformReviewRequest request,
    ClaimsPrincipal principal,
    IModuleStore modules,
    CancellationToken ct) =>
{
    var release = await modules.GetReleaseCandidateAsync(releaseCandidateId, ct);
    if (release is null || release.OrganizationId != options.OrganizationId) return Results.NotFound();

    var review = new PlatformCompatibilityReview(
        Guid.NewGuid(), options.OrganizationId, releaseCandidateId, request.ReviewerEngineerId,
        request.ReviewedCommit.Trim(), request.PlatformVersion.Trim(), request.Disposition,
        request.ContractsReviewed ?? [], request.ValidationEvidence ?? [], request.Findings ?? [],
        request.Summary.Trim(), principal.Identity?.Name ?? "Engineering Director", DateTimeOffset.UtcNow);
    // The review is stored before the release status changes, so the release never points at a
    // review id that was not written.
    await modules.AppendPlatformReviewAsync(review, ct);

    // Any disposition other than the two approval kinds marks the release as rejected.
    var status = request.Disposition switch
    {
        PlatformReviewDisposition.Approved => ModuleReleaseStatus.PlatformApproved,
        PlatformReviewDisposition.ApprovedWithConditions => ModuleReleaseStatus.ConditionallyApproved,
        _ => ModuleReleaseStatus.PlatformRejected
    };
    await modules.UpsertReleaseCandidateAsync(release with
    {
        Status = status, LatestPlatformReviewId = review.ReviewId, UpdatedAt = DateTimeOffset.UtcNow
    }, ct);
    // The Location header points at the new review under its release.
    return Results.Created($"/api/v1/module-releases/{releaseCandidateId:D}/reviews/{review.ReviewId:D}", review);
});

api.MapPost("/module-releases/{releaseCandidateId:guid}/approve", async (
    Guid releaseCandidateId, ClaimsPrincipal principal, IModuleStore modules, CancellationToken ct) =>
{
    var release = await modules.GetReleaseCandidateAsync(releaseCandidateId, ct);
    if (release is null || release.OrganizationId != options.OrganizationId) return Results.NotFound();
    // Final approval only follows a platform review with plain approval; a conditional approval or
    // rejection leaves the release blocked with a conflict.
    if (release.Status != ModuleReleaseStatus.PlatformApproved) return Results.Conflict(new { message =
        "A current approved platform review is required." });

    var approved = release with { Status = ModuleReleaseStatus.Approved, UpdatedAt = DateTimeOffset.UtcNow };
    await modules.UpsertReleaseCandidateAsync(approved, ct);
    return Results.Ok(approved);
});

api.MapGet("/sentinel", async (ISentinelConfigurationStore sentinel, CancellationToken ct) =>
{
    var configuration = await sentinel.GetAsync(options.OrganizationId, ct);
    return configuration is null ? Results.NotFound() : Results.Ok(configuration);
});

api.MapPut("/sentinel", async (SentinelConfiguration requested, ClaimsPrincipal principal,
    ISentinelConfigurationStore sentinel, IEngineerRegistry engineers, CancellationToken ct) =>
{
    var existing = await sentinel.GetAsync(options.OrganizationId, ct);
    if (existing is null) return Results.NotFound();
    // The organization and the sentinel's engineer are fixed by the existing record; a request
    // cannot move the sentinel to another identity.
    if (requested.OrganizationId != options.OrganizationId || requested.EngineerId != existing.EngineerId)
    {
        return Results.BadRequest(new { message = "Sentinel identity does not belong to this Anvil." });
    }

    var actor = DirectorIdentity(principal);
    var saved = requested with
    {
        UpdatedAt = DateTimeOffset.UtcNow,
        UpdatedBy = actor.DisplayName,
        // Authority to repair is intentionally one-way from the Director through Anvil.
        RepairRequiresExplicitDirection = true
    };
    await sentinel.SaveAsync(saved, ct);

    var profile = await engineers.GetEngineerAsync(existing.EngineerId, ct);
    if (profile is not null)
    {
        // Operating modes other than WindDown and Active map the engineer to Standby.
        var state = saved.Mode switch
        {
            SentinelOperatingMode.WindDown => EngineerOperationalState.WindDown,
            SentinelOperatingMode.Active => EngineerOperationalState.Active,
            _ => EngineerOperationalState.Standby
        };
        // The sentinel's engineer profile is kept built-in whenever its operational state is
        // synced.
        await engineers.UpsertEngineerAsync(profile with { OperationalState = state, IsBuiltIn = true }, ct);
    }

    return Results.Ok(saved);
});

api.MapGet("/engineers/{engineerId:guid}", async (Guid engineerId, IEngineerRegistry registry, CancellationToken ct) =>
{
    var engineer = await ReadEngineerAsync(engineerId, options, registry, ct);
    return engineer is null ? Results.NotFound() : Results.Ok(engineer);
}).WithName("GetAnvilEngineer");

api.MapPost("/engineers/onboarding", async (EngineerOnboardingRequest request, IEngineerOnboardingService onboarding, CancellationToken ct) =>
{
    // Both the organization and the engineer must carry this Anvil's organization id.
    if (request.Organization.Id != options.OrganizationId ||
        request.Engineer.OrganizationId != options.OrganizationId)
    {
        return Results.BadRequest(new { message = "Onboarding data does not belong to this Anvil." });
    }

    var validation = await onboarding.ValidateAsync(request, ct);
    // Validation runs before any onboarding work, so a failed request leaves no packages or
    // records behind.
    if (!validation.IsValid) return Results.BadRequest(new { message = "Onboarding validation failed.", validation.Issues });

    var packages = Path.Combine(options.DataDirectory, "packages");
    var result = await onboarding.OnboardAsync(request, packages, ct);
    return Results.Created($"/api/v1/engineers/{result.Engineer.EngineerId:D}", result);
}).WithName("OnboardAnvilEngineer");

api.MapGet("/engineers/{engineerId:guid}/activity", async (
    Guid engineerId, IEngineerRegistry registry, CancellationToken ct) =>
{
    var engineer = await ReadEngineerAsync(engineerId, options, registry, ct);
    // Activity is capped at the 100 most recent entries.
    return engineer is null ? Results.NotFound() : Results.Ok(await registry.GetActivityAsync(engineerId, 100, ct));
});

api.MapGet("/engineers/{engineerId:guid}/availability", async (Guid engineerId, IEngineerRegistry engineers, IEngineerCheckoutStore checkouts, CancellationToken ct) =>
{
    var engineer = await ReadEngineerAsync(engineerId, options, engineers, ct);
    if (engineer is null) return Results.NotFound();
    var active = await checkouts.GetActiveAsync(engineerId, ct);
    // An engineer that is not Active and has no checkout reports its operational state instead of
    // Available.
    if (active is null && engineer.OperationalState != EngineerOperationalState.Active)
    {
        return Results.Ok(new { availability = engineer.OperationalState.ToString(), engineerId });
    }

    return active is null
        ? Results.Ok(new { availability = "Available", engineerId })
        : Results.Ok(new { availability = "CheckedOut", checkout = active });
});

api.MapPost("/engineers/{engineerId:guid}/checkout", async (
    Guid engineerId,
    CheckoutEngineerRequest request,
    ClaimsPrincipal user,
    IEngineerRegistry engineers,
    IEngineerCheckoutStore checkouts,
    AnvilUserAccessStore users,
    CancellationToken ct) =>
{
    var engineer = await ReadEngineerAsync(engineerId, options, engineers, ct);
    if (engineer is null) return Results.NotFound();
    if (engineer.OperationalState != EngineerOperationalState.Active)
    {
        return Results.Conflict(new EngineerCheckoutDecision(
            false, null, engineer.OperationalState.ToString(),
            $"{engineer.DisplayName} is {engineer.OperationalState.ToString().ToLowerInvariant()} in Anvil Administration."));
    }

    if (request.ClientId == Guid.Empty || string.IsNullOrWhiteSpace(request.ClientName))
    {
        return Results.BadRequest(new { message = "Hammer client identity is required." });
    }

    var director = DirectorIdentity(user);
    var delegated = await users.CanAccessEngineerAsync(director.Id, engineerId, ct);
    // Access requires either a delegation record for this engineer or being the primary director;
    // the role policy alone is not enough.
    if (!delegated && director.Id != options.DirectorId)
        return Results.Forbid();
    var decision = await checkouts.TryCheckoutAsync(
        new EngineerCheckoutRequest(
            options.OrganizationId, engineerId, director.Id, director.DisplayName,
            request.ClientId, request.ClientName),
        TimeSpan.FromMinutes(15), ct);
    return decision.Approved ? Results.Ok(decision) : Results.Conflict(decision);
});

api.MapPost("/engineers/{engineerId:guid}/checkouts/{checkoutId:guid}/renew", async (
    Guid engineerId,
    Guid checkoutId,
    CheckoutEngineerRequest request,
    ClaimsPrincipal user,
    IEngineerRegistry engineers,
    IEngineerCheckoutStore checkouts,
    CancellationToken ct) =>
{
    var engineer = await ReadEngineerAsync(engineerId, options, engineers, ct);
    if (engineer is null) return Results.NotFound();
    var director = DirectorIdentity(user);
    var decision = await checkouts.RenewAsync(
        checkoutId, director.Id, request.ClientId, TimeSpan.FromMinutes(15), ct);
    return decision.Approved ? Results.Ok(decision) : Results.Conflict(decision);
});

api.MapPost("/engineers/{engineerId:guid}/checkouts/{checkoutId:guid}/check-in", async (
    Guid engineerId,
    Guid checkoutId,
    CheckoutEngineerRequest request,
    ClaimsPrincipal user,
    IEngineerRegistry engineers,
    IEngineerCheckoutStore checkouts,
    CancellationToken ct) =>
{
    var engineer = await ReadEngineerAsync(engineerId, options, engineers, ct);
    if (engineer is null) return Results.NotFound();
    var director = DirectorIdentity(user);
    var released = await checkouts.CheckInAsync(checkoutId, director.Id, request.ClientId, ct);
    return released
        ? Results.Ok(new { availability = "Available", engineerId })
        : Results.Conflict(new { reason = "CheckoutMismatch", message = "This checkout belongs to another Hammer session or is no longer active." });
});

api.MapPost("/engineers/{engineerId:guid}/checkouts/{checkoutId:guid}/force-check-in", async (
    Guid engineerId,
    Guid checkoutId,
    ClaimsPrincipal user,
    IEngineerRegistry engineers,
    IEngineerCheckoutStore checkouts,
    IPlatformOperationsStore operations,
    CancellationToken ct) =>
{
    var engineer = await ReadEngineerAsync(engineerId, options, engineers, ct);
    if (engineer is null) return Results.NotFound();

    var director = DirectorIdentity(user);
    var active = await checkouts.GetActiveAsync(engineerId, ct);
    // A stale checkout id is treated as not found, so a release never touches a newer checkout of
    // the same engineer.
    if (active is null || active.CheckoutId != checkoutId) return Results.NotFound();
    // The owning director or the primary director configured in options may force a release;
    // anyone else is refused even if delegated.
    if (active.EngineeringDirectorId != director.Id && director.Id != options.DirectorId)
        return Results.Forbid();

    // Abandoned work has not reached customer acceptance or billing authorization.
    // End it without creating a charge so the engineer can be reassigned cleanly.
    var sessions = await operations.GetSessionsAsync(options.OrganizationId, engineerId, ct);
    // Only sessions still Open under this exact checkout are cancelled; sessions already ended or
    // cancelled keep their recorded charges and status.
    foreach (var session in sessions.Where(item => item.CheckoutId == checkoutId && item.Status == EngineeringSessionStatus.Open))
    {
        await operations.UpsertSessionAsync(session with
        {
            Status = EngineeringSessionStatus.Cancelled,
            EndedAt = DateTimeOffset.UtcNow,
            Notes = $"Abandoned checkout released by {director.DisplayName}. No customer billing was generated."
        }, ct);
    }

    // Releases on behalf of the checkout's owning director rather than the caller, so a primary
    // director can free a checkout held by someone else.
    var released = await checkouts.ForceCheckInAsync(checkoutId, active.EngineeringDirectorId, ct);
    return released
        ? Results.Ok(new { availability = "Available", engineerId })
        : Results.Conflict(new { reason = "CheckoutMismatch", message = "The checkout changed before it could be released." });
});

api.MapGet("/engineers/{engineerId:guid}/checkouts", async (
    Guid engineerId, int? limit, IEngineerRegistry engineers, IEngineerCheckoutStore checkouts, CancellationToken ct) =>
{
    var engineer = await ReadEngineerAsync(engineerId, options, engineers, ct);
    return engineer is null ? Results.NotFound()
        : Results.Ok(await checkouts.GetCheckoutHistoryAsync(engineerId, ClampLimit(limit, 100, 500), ct));
});

api.MapGet("/sessions", async (Guid? engineerId, IPlatformOperationsStore store, CancellationToken ct) =>
    Results.Ok(await store.GetSessionsAsync(options.OrganizationId, engineerId, ct)));

api.MapPost("/engineers/{engineerId:guid}/sessions", async (
    Guid engineerId, StartEngineeringSessionRequest request, ClaimsPrincipal user,
    IEngineerRegistry engineers, IEngineerCheckoutStore checkouts, IPlatformOperationsStore store, CancellationToken ct) =>
{
    var engineer = await ReadEngineerAsync(engineerId, options, engineers, ct);
    if (engineer is null) return Results.NotFound();
    var checkout = await checkouts.GetActiveAsync(engineerId, ct);
    var director = DirectorIdentity(user);
    // A session can only be opened by the director who holds the engineer's active checkout and
    // under that checkout's id.
    if (checkout is null || checkout.CheckoutId != request.CheckoutId || checkout.EngineeringDirectorId != director.Id)
        return Results.Conflict(new { message = "An active checkout owned by this Engineering Director is required." });
    // A supplied project must belong to this organization; omitting the project is allowed and
    // leaves customer and project empty.
    if (request.ProjectId is { } projectId)
    {
        var requestedProject = await store.GetProjectAsync(projectId, ct);
        if (requestedProject is null || requestedProject.OrganizationId != options.OrganizationId) return Results.BadRequest(new { message = "Session project does not belong to this Anvil." });
    }

    var project = request.ProjectId is null ? null : await store.GetProjectAsync(request.ProjectId.Value, ct);

    var session = new EngineeringSessionRecord(
        Guid.NewGuid(), options.OrganizationId, engineerId, checkout.CheckoutId, director.Id, checkout.ClientId,
        project?.CustomerId, project?.ProjectId, EngineeringSessionStatus.Open, DateTimeOffset.UtcNow, null, 0, 0, 0, 0m, request.Billable);
    await store.UpsertSessionAsync(session, ct);
    return Results.Created($"/api/v1/sessions/{session.SessionId:D}", session);
});

api.MapPost("/sessions/{sessionId:guid}/end", async (
    Guid sessionId, CompleteEngineeringSessionRequest request, ClaimsPrincipal user,
    IPlatformOperationsStore store, AnvilUserAccessStore users, CancellationToken ct) =>
{
    var existing = await store.GetSessionAsync(sessionId, ct);
    if (existing is null) return Results.NotFound();
    var actor = DirectorIdentity(user);
    // Either a delegation for the session's engineer or having opened the session permits ending
    // it.
    var delegated = await users.CanAccessEngineerAsync(actor.Id, existing.EngineerId, ct) || existing.EngineeringDirectorId == actor.Id;
    if (!delegated) return Results.Forbid();
    var ended = existing with
    {
        Status = request.Status,
        EndedAt = DateTimeOffset.UtcNow,
        HoursWorked = request.HoursWorked,
        ItemsCompleted = request.ItemsCompleted,
        DefectsIdentified = request.DefectsIdentified,
        AuthorizedCharge = request.AuthorizedCharge,
        Notes = request.Notes
    };
    await store.UpsertSessionAsync(ended, ct);
    return Results.Ok(ended);
});

api.MapGet("/billing", async (Guid? customerId, IPlatformOperationsStore store, CancellationToken ct) =>
    Results.Ok(await store.GetBillingAsync(options.OrganizationId, customerId, ct)));

// Returns the engineer only if it belongs to this organization, so every engineer route answers
// not found for foreign engineers.
static async Task<EngineerProfile?> ReadEngineerAsync(
    Guid engineerId,
    AnvilOptions options,
    IEngineerRegistry registry,
    CancellationToken ct)
{
    var profile = await registry.GetEngineerAsync(engineerId, ct);
    return profile?.OrganizationId == options.OrganizationId ? profile : null;
}

api.MapGet("/missions/{missionId:guid}/reviews", async (
    Guid missionId, IMissionStore missions, IPlatformOperationsStore store, CancellationToken ct) =>
{
    var mission = await missions.GetMissionAsync(missionId, ct);
    return mission is not null && mission.OrganizationId == options.OrganizationId
        ? Results.Ok(await store.GetReviewsAsync(missionId, ct))
        : Results.NotFound();
});

api.MapPost("/missions/{missionId:guid}/reviews", async (
    Guid missionId,
    MissionReview review,
    IMissionStore missions,
    IPlatformOperationsStore store,
    CancellationToken ct) =>
{
    var mission = await missions.GetMissionAsync(missionId, ct);
    if (mission is null || mission.OrganizationId != options.OrganizationId)
        return Results.NotFound();
    // The posted review must name this mission, its engineer and its organization; mismatches are
    // rejected rather than rewritten.
    if (review.MissionId != missionId || review.EngineerId != mission.EngineerId || review.OrganizationId != mission.OrganizationId)
    {
        return Results.BadRequest(new { message = "Review ownership does not match the mission." });
    }

    await store.AppendReviewAsync(review, ct);
    return Results.Accepted();
});

api.MapGet("/engineers/{engineerId:guid}/rules-of-engagement", async (Guid engineerId, IEngineerRegistry engineers, IRulesOfEngagementStore store, CancellationToken ct) =>
{
    var engineer = await ReadEngineerAsync(engineerId, options, engineers, ct);
    return engineer is null ? Results.NotFound() : Results.Ok(await store.GetCurrentAsync(engineerId, ct));
});

api.MapGet("/engineers/{engineerId:guid}/rules-of-engagement/history", async (Guid engineerId, IEngineerRegistry engineers, IRulesOfEngagementStore store, CancellationToken ct) =>
{
    var engineer = await ReadEngineerAsync(engineerId, options, engineers, ct);
    return engineer is null ? Results.NotFound() : Results.Ok(await store.GetHistoryAsync(engineerId, ct));
});

app.Run();

public partial class Program
{
}
