/*
 * Starts a web host, or, with the stamp flag, only prints a stamped data directory path and exits.
 * Otherwise it registers logging, a SignalR event hub with its own rate limiter, JWT bearer
 * authentication, and the stores and administration services built from the loaded options. It
 * then maps an anonymous status endpoint and a set of endpoints under /api/v1 that need the
 * director role policy. Options must load first because almost every registration reads them. The
 * middleware order (authentication, authorization, rate limiter) comes before any endpoint runs.
 */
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
// The flag is matched case-insensitively, so "--STAMP-CONFIGURATION" also works. Returning here
// means no host is built and no listener starts.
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

// Serilog adds the date to the "anvil-" prefix and starts a new file each day under
// DataDirectory/logs.
builder.Host.UseSerilog((context, services, configuration) => configuration
    .MinimumLevel.Information()
    .WriteTo.Console()
    .WriteTo.File(Path.Combine(options.DataDirectory, "logs", "anvil-.log"), rollingInterval: RollingInterval.Day));
builder.Services.AddProblemDetails();
builder.Services.AddSingleton(options);
builder.Services.AddSingleton<IMessageBus, InMemoryMessageBus>();
builder.Services.AddSingleton<IForgeEventPublisher, ForgeEventPublisher>();
builder.Services.AddSingleton<ForgeSignalRRealtimePublisher>();
// Both interfaces resolve to the one singleton registered above, so publishers and subscribers
// share the same instance and its state.
builder.Services.AddSingleton<IForgeRealtimePublisher>(services => services.GetRequiredService<ForgeSignalRRealtimePublisher>());
builder.Services.AddSingleton<IForgeRealtimeSubscriber>(services => services.GetRequiredService<ForgeSignalRRealtimePublisher>());
builder.Services.AddSignalR();
builder.Services.AddRateLimiter(rateLimiterOptions =>
{
    // A fixed window of 240 permits per minute, with up to 20 more requests queued. It applies
    // only where RequireRateLimiting names this policy, which here is the hub alone.
    rateLimiterOptions.AddFixedWindowLimiter("anvil-events", limiter =>
    {
        limiter.PermitLimit = 240; limiter.Window = TimeSpan.FromMinutes(1); limiter.QueueLimit = 20;
    });
});
// This is 5 × 1024³ = 5,368,709,120 bytes. The multipart form limit and the Kestrel body limit
// below are separate checks, so both must be raised for large uploads to pass.
builder.Services.Configure<FormOptions>(static o => o.MultipartBodyLengthLimit = 5L * 1024 * 1024 * 1024);
builder.WebHost.ConfigureKestrel(static kestrel =>
{
    kestrel.Limits.MaxRequestBodySize = 5L * 1024 * 1024 * 1024;
});
builder.Services.AddOrganizationConfiguration(options.DataDirectory);
builder.Services.AddSentinelConfigurationStore(options.RegistryPath);
builder.Services.AddSingleton<AnvilUserAccessStore>();
// One HttpClient is built outside dependency injection and held by the singleton administration
// client. ConnectionClose asks the node to close each connection after its response instead of
// reusing it.
var npm = new HttpClient { BaseAddress = new Uri(options.NodeBaseUrl) };
npm.DefaultRequestHeaders.ConnectionClose = true;
builder.Services.AddSingleton<INpmAdministrationClient>(_ =>
    new ProxyManagerAdministrationClient(npm, options.NodeSharedKey));
builder.Services.AddOrganizationRegistry(Path.Combine(options.DataDirectory, "organization.sqlite"));
var encryptionKeySecretPath = Path.Combine(options.DataDirectory, "anvil.dek.protectedkey");
// The protector is registered as a ready instance. The encrypted configuration store below builds
// its own protector from the same path.
builder.Services.AddSingleton(new AnvilPasswordProtector(encryptionKeySecretPath));
builder.Services.Configure<EmailDeliveryOptions>(config =>
{
    config.SmtpHost = Environment.GetEnvironmentVariable("FORGE_SMTP_HOST") ?? string.Empty;
    // Falls back to 587 when the variable is missing or not an integer.
    config.SmtpPort = int.TryParse(Environment.GetEnvironmentVariable("FORGE_SMTP_PORT"), out var smtpPort) ? smtpPort : 587;
    // StartTLS is on when the variable is unset. When set, only the exact lowercase "1", "true" or
    // "yes" enable it, so "TRUE" or "Yes" turn it off.
    config.UseStartTls = (Environment.GetEnvironmentVariable("FORGE_SMTP_STARTTLS") ?? "true") is "1" or "true" or "yes";
    config.Username = Environment.GetEnvironmentVariable("FORGE_SMTP_USERNAME") ?? string.Empty;
    config.PasswordProtectedPath = Environment.GetEnvironmentVariable("FORGE_SMTP_PASSWORD_PATH")
                                   ?? Path.Combine(options.DataDirectory, "smtp-password.protectedkey");
    // Builds a temporary provider just to reach the protector instance registered above and copy
    // its key path.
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
        // Keeps claim names exactly as issued, so "sub" remains "sub" and matches NameClaimType
        // below.
        jwt.MapInboundClaims = false;
        jwt.Events = new JwtBearerEvents
        {
            OnMessageReceived = context =>
            {
                // WebSocket and server-sent-event clients cannot send an Authorization header. So
                // for the hub path only, and only when no header token was found, the access_token
                // query value is used.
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
        // Issuer, audience, signature and expiry are all checked. The symmetric key comes from
        // options, so tokens must be signed with that same key.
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
// Either role spelling satisfies the policy; the user needs only one of them.
builder.Services.AddAuthorization(policies => policies.AddPolicy("director", policy =>
    policy.RequireRole("engineering-director", "EngineeringDirector")));

var app = builder.Build();
// Authentication must run before authorization so that role checks see the validated principal.
app.UseSerilogRequestLogging();
app.UseAuthentication();
app.UseAuthorization();
app.UseRateLimiter();
app.MapHub<ForgeEventsHub>("/anvil-events").RequireRateLimiting("anvil-events");

// Every endpoint in this group inherits the director policy unless it overrides it.
var api = app.MapGroup("/api/v1").RequireAuthorization("director");
// AllowAnonymous overrides the group policy. The key-present flag checks the file on disk at each
// request.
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
    // The resolved actor's display name is passed with the save.
    var actor = AnvilRequestContext.Require(user);
    return Results.Ok(await govern.SaveRegistryAsync(request, actor.DisplayName, ct));
}).WithName("SaveAnvilNpmIntegration");

api.MapPost("/integrations/npm/deliver", async (INpmAdministration govern, CancellationToken ct) =>
        Results.Ok(await govern.DeliverPendingAsync(ct)))
    .WithName("DeliverAnvilNpmIntegration");


// The guid constraint means a non-GUID segment does not match this route at all.
api.MapGet("/engineers/{engineerId:guid}/activity", async (
    Guid engineerId, IEngineerRegistry registry, CancellationToken ct) =>
{
    var engineer = await ReadEngineerAsync(engineerId, options, registry, ct);
    // Returns 404 both when the engineer is missing and when it belongs to another organization,
    // so other organizations' engineers are indistinguishable from absent ones.
    return engineer is null ? Results.NotFound() : Results.Ok(await registry.GetActivityAsync(engineerId, 100, ct));
});


api.MapPost("/sessions/{sessionId:guid}/end", async (
    Guid sessionId, CompleteEngineeringSessionRequest request, ClaimsPrincipal user,
    IPlatformOperationsStore store, AnvilUserAccessStore users, CancellationToken ct) =>
{
    // Checks run in a fixed order: 404 when the session is missing, 403 when the caller lacks
    // access, then 409 when the session is not open.
    var existing = await store.GetSessionAsync(sessionId, ct);
    if (existing is null) return Results.NotFound();
    var actor = DirectorIdentity(user);
    // The access store is queried first; the director-owner comparison is used only when that
    // returns false.
    var delegated = await users.CanAccessEngineerAsync(actor.Id, existing.EngineerId, ct) || existing.EngineeringDirectorId == actor.Id;
    if (!delegated) return Results.Forbid();
    if (existing.Status != EngineeringSessionStatus.Open)
        return Results.Conflict(new { message = "Only an open session can be ended." });
    // The record copy keeps identity fields such as EngineerId. Status comes from the request, so
    // the caller picks the closing status, while EndedAt is always server UTC time.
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
    // Upsert writes the whole copied record over the stored session.
    await store.UpsertSessionAsync(ended, ct);
    return Results.Ok(ended);
});


// Returns the profile only when its OrganizationId equals the configured one. A null profile makes
// the comparison false, so the result is null.
static async Task<EngineerProfile?> ReadEngineerAsync(
    Guid engineerId,
    AnvilOptions options,
    IEngineerRegistry registry,
    CancellationToken ct)
{
    var profile = await registry.GetEngineerAsync(engineerId, ct);
    return profile?.OrganizationId == options.OrganizationId ? profile : null;
}


// Blocks until the host shuts down; nothing after this line runs before then.
app.Run();

public partial class Program
{
}
