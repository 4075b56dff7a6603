/*
 * Configures and runs the Anvil web service: it loads options, prepares the data directory and
 * daily logs, listens on HTTP or HTTPS, and registers stores built on one SQLite connection
 * string. Each request passes rewriting, logging, rate limiting and authentication, then security
 * headers, CORS for auth paths, a recheck of Hammer trust, authorization, a per-engineer grant
 * check and a license gate, in that order. Endpoints authenticate by bearer token, by a hashed
 * Spark credential header or not at all, and check record organization ids against the configured
 * one. Local functions after RunAsync serve several routes.
 */
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TelraZo;
using Forge.Domain;
using Forge.EngineerRegistry.Abstractions;
using Forge.Licensing.Contracts;
using Forge.Messaging.Abstractions;
using Forge.NodeRegistry.Abstractions;
using Forge.NodeRegistry.Sqlite;
using Forge.Onboarding;
using Forge.Onboarding.Abstractions;
using Forge.Operations.Abstractions;
using Forge.Operations.Sqlite;
using Forge.OrganizationRegistry.Abstractions;
using Forge.Registries.Sqlite;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.Rewrite;
using Microsoft.IdentityModel.Tokens;
using Serilog;

public partial class Program
{
    static async Task RunAnvilAsync(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        // Lets the host run under the Windows service manager with this service name; started from
        // a console it behaves as an ordinary process.
        builder.Host.UseWindowsService(static options => options.ServiceName = "TelraZo");

        var options = AnvilOptions.Load(builder.Configuration, builder.Environment);
        // Created up front because the log sink writes under logs and onboarding writes packages
        // under packages; CreateDirectory leaves existing folders alone.
        Directory.CreateDirectory(options.DataDirectory);
        Directory.CreateDirectory(Path.Combine(options.DataDirectory, "logs"));
        Directory.CreateDirectory(Path.Combine(options.DataDirectory, "packages"));
        // One log file per day with a date suffix after telrazo-, at most 31 kept; a file reaching
        // 64 MiB rolls early to a numbered sibling, and shared false keeps the file to this
        // process.
        builder.Host.UseSerilog((context, configuration) => configuration
            .Enrich.FromLogContext()
            .WriteTo.Console()
            .WriteTo.File(
                Path.Combine(options.DataDirectory, "logs", "telrazo-.log"),
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 31,
                fileSizeLimitBytes: 64L * 1024 * 1024,
                rollOnFileSizeLimit: true,
                shared: false));

        // The certificate is loaded only when HTTPS is on; it also signs tokens and supplies the
        // SHA-256 fingerprint written into Spark and user key files, which becomes empty when it
        // is null.
        var certificate = options.AllowInsecureHttp ? null : AnvilCertificateLoader.Load(options.CertificateThumbprint);
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            // Uploads arrive as Base64 inside JSON, which grows data by 4/3, so the limit is the
            // attachment maximum scaled by 4/3 plus 1 MiB for the rest of the body; a 3 MiB
            // maximum, for example, would allow 4 MiB plus 1 MiB.
            kestrel.Limits.MaxRequestBodySize = AnvilAttachmentStore.MaximumAttachmentBytes * 4L / 3 + (1024L * 1024);

            // Exactly one listener is bound: the HTTP address in insecure mode, otherwise the
            // HTTPS address, where certificate is non-null because it was loaded for this branch.
            if (options.AllowInsecureHttp)
            {
                kestrel.Listen(options.HttpAddress);
                return;
            }

            kestrel.Listen(options.HttpsAddress, listen => listen.UseHttps(certificate!));
        });

        // With a certificate, tokens are signed with its key; in insecure mode the key is the
        // SHA-256 of the stored admin password hash, a 32-byte symmetric key that changes whenever
        // that hash changes, so tokens signed earlier stop validating.
        SecurityKey signingKey = certificate is not null
            ? new X509SecurityKey(certificate)
            : new SymmetricSecurityKey(SHA256.HashData(Encoding.UTF8.GetBytes(options.AdminPasswordHash)));
        // The issuer embeds the organization id, so a token whose issuer names another
        // organization fails the issuer check below.
        var issuer = $"telrazo:{options.OrganizationId:D}";

        // Singletons so endpoint lambdas can take AnvilOptions and SecurityKey parameters
        // directly, as the token endpoints do.
        builder.Services.AddSingleton(options);
        builder.Services.AddSingleton(signingKey);
        // Both policies demand a forge_organization_id claim equal to this organization; Director
        // admits EngineeringDirector or Administrator roles, Administrator only the latter, and a
        // HammerDevice role satisfies neither.
        builder.Services.AddAuthorization(authorization =>
        {
            authorization.AddPolicy("Director", policy => policy.RequireAuthenticatedUser()
                .RequireRole("EngineeringDirector", "Administrator")
                .RequireClaim("forge_organization_id", options.OrganizationId.ToString("D")));
            authorization.AddPolicy("Administrator", policy => policy.RequireAuthenticatedUser()
                .RequireRole("Administrator")
                .RequireClaim("forge_organization_id", options.OrganizationId.ToString("D")));
        });
        // Tokens must carry this issuer, the forge-hammer audience, a valid signature and an
        // unexpired lifetime with one minute of clock tolerance; roles come from the standard role
        // claim type, so RequireRole and FindFirstValue(ClaimTypes.Role) read the same claim.
        builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer(JwtBearerDefaults.AuthenticationScheme, jwt =>
        {
            jwt.TokenValidationParameters = new TokenValidationParameters
            {
                ValidateIssuer = true, ValidIssuer = issuer, ValidateAudience = true, ValidAudience = "forge-hammer",
                ValidateIssuerSigningKey = true, IssuerSigningKey = signingKey, ValidateLifetime = true,
                ClockSkew = TimeSpan.FromMinutes(1), RoleClaimType = ClaimTypes.Role
            };
        });
        // Further AddAuthorization calls add policies to the same options rather than replacing
        // earlier ones. DirectorMutation and HammerMachine check roles only, with no organization
        // claim.
        builder.Services.AddAuthorization(security => security.AddPolicy("DirectorMutation",
            policy => policy.RequireRole("EngineeringDirector", "Administrator", "HammerDevice")));
        builder.Services.AddAuthorization(security => security.AddPolicy("HammerMachine", policy => policy.RequireRole("HammerDevice")));
        // This policy needs a director, administrator or HammerDevice role and the trusted-Hammer
        // requirement, which the handler registered below evaluates.
        builder.Services.AddAuthorization(security => security.AddPolicy("TrustedOnboardingClient",
            policy => policy.RequireRole("EngineeringDirector", "Administrator", "HammerDevice")
                .AddRequirements(new Forge.Onboarding.TrustedHammerRequirement())));
        builder.Services.AddSingleton<Microsoft.AspNetCore.Authorization.IAuthorizationHandler, Forge.Onboarding.TrustedHammerAuthorizationHandler>();
        // The authentication policy is a single fixed window shared by every caller: eight permits
        // per minute and no queue, so the ninth login attempt within a window gets 429 whichever
        // client sends it.
        builder.Services.AddRateLimiter(static limiter =>
        {
            limiter.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
            limiter.AddFixedWindowLimiter("authentication", window =>
            {
                window.PermitLimit = 8;
                window.Window = TimeSpan.FromMinutes(1);
                window.QueueLimit = 0;
            });
        });
        // One database file under the data directory; Cache=Shared lets connections in this
        // process share a cache, and Foreign Keys=True turns on SQLite foreign key enforcement,
        // which is off per connection by default.
        var databaseFile = Path.Combine(options.DataDirectory, "telrazo.db");
        var connectionString = $"Data Source={databaseFile};Mode=ReadWriteCreate;Cache=Shared;Foreign Keys=True";
        // Concrete stores are built eagerly here; the interface registrations below resolve these
        // same instances, so one SqlitePlatformRegistry serves the organization, configuration,
        // engineer, checkout, rules and interview interfaces.
        builder.Services.AddSingleton(new SqlitePlatformRegistry(connectionString));
        builder.Services.AddSingleton(new HammerTrustStore(connectionString));
        builder.Services.AddSingleton(new AnvilUserAccessStore(connectionString));
        builder.Services.AddSingleton(new AnvilArtifactManifestStore(connectionString));
        builder.Services.AddSingleton<ISentinelConfigurationStore>(new SqliteSentinelConfigurationStore(connectionString));
        builder.Services.AddSingleton<IRegistryInitializer>(static services => services.GetRequiredService<SqlitePlatformRegistry>());
        builder.Services.AddSingleton<IOrganizationRegistry>(static services => services.GetRequiredService<SqlitePlatformRegistry>());
        builder.Services.AddSingleton<IOrganizationConfigurationProvider>(static services => services.GetRequiredService<SqlitePlatformRegistry>());
        builder.Services.AddSingleton<IEngineerRegistry>(static services => services.GetRequiredService<SqlitePlatformRegistry>());
        builder.Services.AddSingleton<IEngineerCheckoutStore>(static services => services.GetRequiredService<SqlitePlatformRegistry>());
        builder.Services.AddSingleton<IRulesOfEngagementStore>(static services => services.GetRequiredService<SqlitePlatformRegistry>());
        builder.Services.AddSingleton<IKnowledgeInterviewStore>(static services => services.GetRequiredService<SqlitePlatformRegistry>());
        // Registered by type so the container builds them with injected dependencies; the
        // discovery store interface further down maps to this same AnvilWorkspaceDiscoveryStore
        // instance.
        builder.Services.AddSingleton<AnvilWorkspaceDiscoveryStore>();
        builder.Services.AddSingleton<WorkspaceDiscoveryService>();
        builder.Services.AddSingleton<ConnectWorkspaceTrust>();
        builder.Services.AddSingleton<ConnectWorkspaceDiscovery>();
        builder.Services.AddSingleton<IWorkspaceDiscoveryStore>(static services => services.GetRequiredService<AnvilWorkspaceDiscoveryStore>());
        // The vault is rooted in the data directory and bound to the certificate thumbprint; the
        // secret resolution endpoint reads through it.
        builder.Services.AddSingleton(new CertificateSecretVault(options.DataDirectory, options.CertificateThumbprint));
        builder.Services.AddSingleton<AnvilAttachmentStore>();
        builder.Services.AddSingleton(new SqliteOperationsStore(connectionString));
        builder.Services.AddSingleton(new AnvilIdentityStore(connectionString));
        // As above, every operations interface resolves to the one SqliteOperationsStore, so all
        // of them act on the same object.
        builder.Services.AddSingleton<IOperationsInitializer>(static services => services.GetRequiredService<SqliteOperationsStore>());
        builder.Services.AddSingleton<IMissionStore>(static services => services.GetRequiredService<SqliteOperationsStore>());
        builder.Services.AddSingleton<IEngineerTimelineStore>(static services => services.GetRequiredService<SqliteOperationsStore>());
        builder.Services.AddSingleton<IWorkingSessionStore>(static services => services.GetRequiredService<SqliteOperationsStore>());
        builder.Services.AddSingleton<IEngineeringJournal>(static services => services.GetRequiredService<SqliteOperationsStore>());
        builder.Services.AddSingleton<IOperationalIntelligenceStore>(static services => services.GetRequiredService<SqliteOperationsStore>());
        builder.Services.AddSingleton<IOperationalMemoryStore>(static services => services.GetRequiredService<SqliteOperationsStore>());
        builder.Services.AddSingleton<IReasoningSessionTelemetryStore>(static services => services.GetRequiredService<SqliteOperationsStore>());
        builder.Services.AddSingleton<IPlatformOperationsStore>(static services => services.GetRequiredService<SqliteOperationsStore>());
        builder.Services.AddSingleton<IProjectWorkbookStore>(static services => services.GetRequiredService<SqliteOperationsStore>());
        builder.Services.AddSingleton<IModuleStore>(static services => services.GetRequiredService<SqliteOperationsStore>());
        builder.Services.AddSingleton(new SqliteNodeRegistry(connectionString));
        // Node and Spark registry interfaces likewise share one SqliteNodeRegistry.
        builder.Services.AddSingleton<INodeRegistry>(static services => services.GetRequiredService<SqliteNodeRegistry>());
        builder.Services.AddSingleton<ISparkRegistry>(static services => services.GetRequiredService<SqliteNodeRegistry>());
        builder.Services.AddSingleton<IWorkspaceDiscoveryProvider, MockWorkspaceDiscoveryProvider>();
        builder.Services.AddSingleton<IEngineerPackageService, EngineerPackageService>();
        builder.Services.AddSingleton<IEngineerOnboardingService, EngineerOnboardingService>();
        builder.Services.AddHostedService<AnvilStorageInitializer>();
        // Partitions by the name-identifier claim, falling back to the remote IP address and then
        // the literal unknown, so each key gets 240 requests per minute with no queue; rejections
        // use the 429 status set in the first limiter configuration. The invitation redemption
        // endpoint uses this policy.
        builder.Services.AddRateLimiter(limits => limits.AddPolicy("anvil-user", context => System.Threading.RateLimiting.RateLimitPartition.GetFixedWindowLimiter(
            context.User.FindFirstValue(ClaimTypes.NameIdentifier) ?? context.Connection.RemoteIpAddress?.ToString() ?? "unknown",
            _ => new System.Threading.RateLimiting.FixedWindowRateLimiterOptions
            {
                PermitLimit = 240,
                Window = TimeSpan.FromMinutes(1),
                QueueLimit = 0
            })));
        builder.Services.AddHealthChecks();
        // SignalR backs the Spark hub mapped at /hubs/spark; the broker registered next is a
        // singleton, so one instance serves every request.
        builder.Services.AddSignalR();
        builder.Services.AddSingleton<SparkExecutionBroker>();
        builder.Services.AddSingleton<AnvilLicenseManager>();
        builder.Services.AddHostedService<AnvilLicenseInitializer>();

        var app = builder.Build();
        // Rewrite rules see the path without its leading slash; the old organization configuration
        // path is served by the llm-configuration endpoints, and no later rule is tried after a
        // match.
        app.UseRewriter(new RewriteOptions().AddRewrite("^api/v1/organization/configuration$", "api/v1/llm-configuration", skipRemainingRules: true));
        // Request logging comes early so requests rejected by the middleware below are logged too.
        app.UseSerilogRequestLogging();
        app.UseRateLimiter();
        // Authentication only fills context.User; requests without a valid token continue
        // anonymously and are turned away later by authorization or the handlers.
        app.UseAuthentication();
        // Headers are set before calling next, so they reach every response, including early
        // rejections from the middleware below.
        app.Use(static (context, next) =>
        {
            context.Response.Headers.CacheControl = "no-store";
            context.Response.Headers.XContentTypeOptions = "nosniff";
            context.Response.Headers["Referrer-Policy"] = "no-referrer";
            context.Response.Headers["Content-Security-Policy"] = "frame-ancestors 'self'";
            return next();
        });
        // StartsWithSegments matches /api/v1/auth and paths under it but not /api/v1/authx. Any
        // origin may call these routes, and a preflight OPTIONS request is answered here with the
        // default 200 status without reaching an endpoint.
        app.Use(static (context, next) =>
        {
            if (!context.Request.Path.StartsWithSegments("/api/v1/auth", StringComparison.Ordinal))
            {
                return next();
            }
            context.Response.Headers.AccessControlAllowOrigin = "*";
            context.Response.Headers.AccessControlAllowMethods = "GET, POST, PUT, PATCH, DELETE, OPTIONS";
            context.Response.Headers.AccessControlAllowHeaders = "authorization, content-type, x-bootstrap-token";
            return HttpMethods.IsOptions(context.Request.Method) ? Task.CompletedTask : next();
        });
        // Runs on every request after authentication, so claims exist: a token carrying a
        // parseable forge_hammer_id is accepted only while that Hammer is stored, unrevoked and in
        // this organization. Tokens without that claim pass through untouched.
        app.Use(async (context, next) =>
        {
            var user = context.User;
            if (user.FindFirstValue("forge_hammer_id") is { } hammer &&
                Guid.TryParse(hammer, out var hammerId))
            {
                var record = await context.RequestServices.GetRequiredService<HammerTrustStore>().FindAsync(hammerId, context.RequestAborted);
                if (record is null || record.Revoked || record.OrganizationId != options.OrganizationId)
                {
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    await context.Response.WriteAsJsonAsync(new { error = "This Hammer workstation is no longer trusted by TelraZo." }, context.RequestAborted);
                    return;
                }
                // Because && binds tighter than ||, this rejects when the user id is unparsable,
                // or when the user is not the configured director and the store does not authorize
                // their session on this Hammer for the role claim.
                if (!Guid.TryParse(user.FindFirstValue(ClaimTypes.NameIdentifier), out var userId) ||
                    userId != options.DirectorId && !await context.RequestServices.GetRequiredService<AnvilUserAccessStore>().IsSessionAuthorizedAsync(
                        userId, hammerId, options.OrganizationId,
                        user.FindFirstValue(ClaimTypes.Role) ?? "", context.RequestAborted))
                {
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    await context.Response.WriteAsJsonAsync(new { error = "The invited user session is no longer authorized. Reconnect after resolving its current access." }, context.RequestAborted);
                    return;
                }
            }
            await next();
        });
        // Authorization comes after the Hammer trust recheck, so a revoked Hammer is refused with
        // that middleware's 401 before any policy runs.
        app.UseAuthorization();
        // directorId holds any authenticated user's id. When the matched route has an engineerId
        // value, users other than the configured director need a grant for that engineer or get
        // 403; route values are already set because endpoint routing ran before this middleware.
        app.Use(async (context, next) =>
        {
            if (context.User.Identity?.IsAuthenticated == true &&
                Guid.TryParse(context.User.FindFirstValue(ClaimTypes.NameIdentifier), out var directorId) &&
                directorId != options.DirectorId &&
                Guid.TryParse(context.Request.RouteValues["engineerId"]?.ToString(), out var engineerId))
            {
                var accessStore = context.RequestServices.GetRequiredService<AnvilUserAccessStore>();
                if (!await accessStore.CanAccessEngineerAsync(directorId, engineerId, context.RequestAborted))
                {
                    context.Response.StatusCode = StatusCodes.Status403Forbidden;
                    await context.Response.WriteAsJsonAsync(new { message = "This Anvil user is not authorized to interact with that Product Engineer." }, context.RequestAborted);
                    return;
                }
            }
            await next();
        });
        // License status is read on every request. When operations are not allowed, license, auth
        // and health paths still work, and GET, HEAD or OPTIONS requests pass except on Spark
        // transport paths; POST /api/v1/customers and GET /hubs/spark get 423, while GET
        // /api/v1/customers proceeds.
        app.Use(async (context, next) =>
        {
            var license = await context.RequestServices.GetRequiredService<AnvilLicenseManager>()
                .GetStatusAsync(false, context.RequestAborted);
            var allowsLicenseRecovery = context.Request.Path.StartsWithSegments("/api/v1/license");
            var allowsAuthentication = context.Request.Path.StartsWithSegments("/api/v1/auth");
            var allowsHealth = context.Request.Path.StartsWithSegments("/health");
            var isSparkTransport = context.Request.Path.StartsWithSegments("/hubs/spark")
                || context.Request.Path.StartsWithSegments("/api/v1/sparks")
                || context.Request.Path.StartsWithSegments("/api/v1/spark");
            var isMutation = !HttpMethods.IsGet(context.Request.Method)
                && !HttpMethods.IsHead(context.Request.Method)
                && !HttpMethods.IsOptions(context.Request.Method);
            if (!license.OperationAllowed && !allowsLicenseRecovery && !allowsAuthentication
                && !allowsHealth && (isMutation || isSparkTransport))
            {
                context.Response.StatusCode = StatusCodes.Status423Locked;
                await context.Response.WriteAsJsonAsync(new
                {
                    error = "TelraZo requires activation before engineering operations can continue.",
                    state = license.License.Status.ToString().ToLowerInvariant(), locked = true
                }, context.RequestAborted);
                return;
            }
            await next();
        });
        // Liveness probe open to anonymous callers; /healthz below does the same.
        app.MapHealthChecks("/health/live").AllowAnonymous();
        app.MapHub<SparkHub>("/hubs/spark").AllowAnonymous();
        // This path lies outside /api/v1/sparks, so while unlicensed the gate treats this POST as
        // a mutation and returns 423. The credential header is hashed and checked by the registry;
        // a missing, blank or rejected credential gets 401, an accepted one 202.
        app.MapPost("/api/v1/operations/sparks/{sparkId:guid}/heartbeat",
            async (Guid sparkId, HttpRequest request, ISparkRegistry registry, CancellationToken ct) =>
            {
                if (!request.Headers.TryGetValue("X-Forge-Spark-Credential", out var credential) ||
                    string.IsNullOrWhiteSpace(credential))
                {
                    return Results.Unauthorized();
                }
                var accepted = await registry.RecordHeartbeatAsync(sparkId,
                    HashSecret(credential.ToString()), DateTimeOffset.UtcNow, ct);
                return accepted ? Results.Accepted() : Results.Unauthorized();
            });

        // The license endpoints stay reachable when the license gate blocks other paths.
        app.MapGet("/api/v1/license", async (AnvilLicenseManager licensing, CancellationToken ct) =>
            Results.Ok(await licensing.GetStatusAsync(true, ct)));
        // A null result and an InvalidOperationException both become 400; the exception's own
        // message is returned, the null case gets a generic one.
        app.MapPost("/api/v1/license/redeem", async (RedeemLocalCouponRequest request,
            AnvilLicenseManager licensing, CancellationToken ct) =>
        {
            try
            {
                return await licensing.RedeemCouponAsync(request.CouponCode, ct) is { } response
                    ? Results.Ok(response) : Results.BadRequest(new { error = "The coupon or license code could not be redeemed." });
            }
            catch (InvalidOperationException failure)
            {
                return Results.BadRequest(new { error = failure.Message });
            }
        });
        // The caller's email claim may be absent and is then passed as null; a null URL from the
        // license manager becomes 503.
        app.MapPost("/api/v1/license/checkout", async (CreateLocalCheckoutRequest request, ClaimsPrincipal user,
            AnvilLicenseManager licensing, CancellationToken ct) =>
        {
            return await licensing.CreateCheckoutAsync(request.BillingInterval,
                user.FindFirstValue(ClaimTypes.Email), ct) is { } url
                ? Results.Ok(new CreateCheckoutSessionResponse(url))
                : Results.Problem("The Forge License Server could not create a Stripe checkout session.",
                    statusCode: StatusCodes.Status503ServiceUnavailable);
        });
        // Recovery takes two calls: this one asks for a verification email and returns 202 with
        // the manager's response, and the completion endpoint below exchanges the code; a null
        // from either step becomes 503 or 400 respectively.
        app.MapPost("/api/v1/license/recover", async (AnvilLicenseManager licensing, CancellationToken ct) =>
            await licensing.RequestRecoveryAsync(ct) is { } response
                ? Results.Accepted(value: response)
                : Results.Problem("A verification email could not be sent. Confirm the License Server email configuration.",
                    statusCode: StatusCodes.Status503ServiceUnavailable));
        app.MapPost("/api/v1/license/recover/complete", async (CompleteLocalLicenseRecoveryRequest request,
            AnvilLicenseManager licensing, CancellationToken ct) =>
            await licensing.CompleteRecoveryAsync(request.VerificationCode, ct) is { } response
                ? Results.Ok(response)
                : Results.BadRequest(new { error = "The verification code is invalid, expired, or already used." }));
        // Only Director-policy callers can approve; a null from the registry, whether the Spark is
        // unknown or not awaiting approval, becomes 409.
        app.MapPost("/api/v1/sparks/{sparkId:guid}/approve", async (Guid sparkId,
            ISparkRegistry registry, CancellationToken ct) =>
        {
            var spark = await registry.ApproveAsync(sparkId, DateTimeOffset.UtcNow, ct);
            return spark is null
                ? Results.Conflict(new { error = "Spark was not found or is not awaiting approval." })
                : Results.Ok(spark);
        }).RequireAuthorization("Director");
        // The v1 group carries no policy of its own, so each endpoint mapped on it chooses its own
        // authorization; the api group further down adds the Director policy to the same prefix.
        var v1 = app.MapGroup("/api/v1");
        app.MapHealthChecks("/healthz").AllowAnonymous();
        // The root status reply has no authorization attached and reports the organization id and
        // storage kind.
        app.MapGet("/", () => Results.Ok(new
        {
            status = "ready",
            product = "TelraZo",
            organization = options.OrganizationId,
            storage = "SQLite"
        }));
        // Username is matched as an email. An unknown, disabled or foreign-organization account
        // and a wrong password all return the same 401. Success issues an Administrator-role token
        // with no Hammer id, and the shared authentication limiter caps attempts.
        v1.MapPost("/auth/token", async (TokenRequest request, SecurityKey key, AnvilIdentityStore identities, CancellationToken ct) =>
        {
            var account = await identities.FindByEmailAsync(request.Username ?? string.Empty, ct);
            if (account is not { Enabled: true } || account.OrganizationId != options.OrganizationId ||
                !PasswordVerifier.Verify(request.Password ?? string.Empty, account.PasswordHash))
                return Results.Unauthorized();
            return Results.Ok(CreateToken(key, options, issuer, account.DirectorId, account.DisplayName, account.Email, null, "Administrator"));
        }).RequireRateLimiting("authentication");
        // All four identity fields are checked before the pairing code is consumed, so a malformed
        // request leaves the code usable.
        v1.MapPost("/auth/pair-hammer", async (PairHammerRequest request, SecurityKey key, HammerTrustStore trust, AnvilIdentityStore identities, CancellationToken ct) =>
        {
            if (request.HammerId == Guid.Empty || string.IsNullOrWhiteSpace(request.PairingCode) ||
                string.IsNullOrWhiteSpace(request.Name) || string.IsNullOrWhiteSpace(request.MachineName))
                return Results.BadRequest(new { message = "Pairing code and Hammer workstation identity are required." });
            // The code is trimmed and upper-cased before hashing, so " ab12 " and "AB12" find the
            // same stored invitation.
            var invitation = await trust.ConsumeInvitationAsync(HashSecret(request.PairingCode.Trim().ToUpperInvariant()), DateTimeOffset.UtcNow, ct);
            if (invitation is null || invitation.OrganizationId != options.OrganizationId)
                return Results.BadRequest(new { message = "The Hammer pairing code is invalid, expired, or already used." });
            // 48 random bytes encode to a 64-character Base64url credential; only its hash is
            // stored, and the raw value leaves the server once, in this response.
            var credential = Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(48));
            var pairedAt = DateTimeOffset.UtcNow;
            // The new Hammer belongs to the director who issued the invitation; both timestamp
            // arguments start at the same pairing instant.
            var hammer = new TrustedHammer(request.HammerId, options.OrganizationId, invitation.DirectorId,
                request.Name.Trim(), request.MachineName.Trim(), pairedAt, pairedAt, false);
            await trust.TrustAsync(hammer, HashSecret(credential), ct);
            var account = await identities.FindByIdAsync(invitation.DirectorId, ct);
            if (account is not { Enabled: true }) return Results.Unauthorized();
            // The token gets the HammerDevice role and this Hammer's id, which tie later requests
            // to the Hammer trust recheck when the id appears as a forge_hammer_id claim.
            var token = CreateToken(key, options, issuer, account.DirectorId, account.DisplayName, account.Email,
                hammer.HammerId, "HammerDevice");
            return Results.Ok(new PairHammerResponse(hammer, credential, token));
        });
        // The device credential is hashed and validated first. A valid Hammer alone does not earn
        // a token: without both a user id and a non-blank user credential the reply is 401 with an
        // explanatory message.
        v1.MapPost("/auth/hammer-token", async (TrustedHammerTokenRequest request, SecurityKey key, HammerTrustStore trust,
            AnvilIdentityStore identities, AnvilUserAccessStore users, CancellationToken ct) =>
        {
            var hammer = await trust.ValidateAsync(request.HammerId, HashSecret(request.Credential ?? string.Empty), DateTimeOffset.UtcNow, ct);
            if (hammer is null || hammer.OrganizationId != options.OrganizationId) return Results.Unauthorized();
            if (request.UserId is { } userId && !string.IsNullOrWhiteSpace(request.UserCredential))
            {
                // The user credential must validate for this specific Hammer; the issued token
                // takes the user's own id and role.
                var user = await users.ValidateAsync(userId, hammer.HammerId, HashSecret(request.UserCredential), DateTimeOffset.UtcNow, ct);
                return user is null || user.OrganizationId != options.OrganizationId ? Results.Unauthorized()
                    : Results.Ok(CreateToken(key, options, issuer, user.UserId, user.DisplayName, user.Email, hammer.HammerId, user.Role));
            }
            return Results.Json(new { message = "This trusted Hammer requires an invited Anvil user identity." }, statusCode: StatusCodes.Status401Unauthorized);
        });
        // Serves a known Hammer presenting its device credential or a first connection from an
        // unknown Hammer id. Rejections before ConsumeInvitationAsync leave the invitation unused:
        // a known id without credential gets 409, a first connection missing name or machine name
        // gets 400.
        v1.MapPost("/auth/redeem-user-invitation", async (RedeemAnvilUserInvitationRequest request, SecurityKey key, HammerTrustStore trust, AnvilUserAccessStore users, CancellationToken ct) =>
        {
            if (request.HammerId == Guid.Empty) return Results.BadRequest(new { message = "Hammer workstation identity is required." });
            TrustedHammer? hammer = null;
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
            // The code is tried exactly as sent, then once more trimmed and upper-cased if that
            // differs; " abc " is looked up as itself and then as "ABC". A null code is treated as
            // empty.
            var invitationCode = request.InvitationCode ?? string.Empty;
            var invitation = await users.ConsumeInvitationAsync(HashSecret(invitationCode), DateTimeOffset.UtcNow, ct);
            if (invitation is null && invitationCode != invitationCode.Trim().ToUpperInvariant())
                invitation = await users.ConsumeInvitationAsync(HashSecret(invitationCode.Trim().ToUpperInvariant()), DateTimeOffset.UtcNow, ct);
            if (invitation is null || invitation.OrganizationId != options.OrganizationId) return Results.BadRequest(new { message = "This user invitation is invalid, expired, or already used." });
            var user = await users.FindUserAsync(invitation.UserId, ct);
            if (user is null || !user.Enabled) return Results.Unauthorized();
            string? deviceCredential = null;
            // A first connection creates the Hammer here, owned by the configured director, and
            // returns a fresh device credential; for a known Hammer deviceCredential stays null in
            // the response.
            if (hammer is null)
            {
                deviceCredential = Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(48));
                var trustedAt = DateTimeOffset.UtcNow;
                hammer = new TrustedHammer(request.HammerId, options.OrganizationId, options.DirectorId, request.Name.Trim(),
                    request.MachineName.Trim(), trustedAt, trustedAt, false);
                await trust.TrustAsync(hammer, HashSecret(deviceCredential), ct);
            }
            // Each redemption issues a new 48-byte user credential bound to this user and Hammer,
            // stored only as a hash, with both timestamps set to now and the flag false.
            var credential = Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(48));
            await users.ActivateAsync(new AnvilUserCredential(user.UserId, hammer.HammerId, options.OrganizationId, HashSecret(credential),
                DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, false), ct);
            var token = CreateToken(key, options, issuer, user.UserId, user.DisplayName, user.Email, hammer.HammerId, user.Role);
            return Results.Ok(new RedeemAnvilUserInvitationResponse(user.UserId, user.DisplayName, user.Email, credential, hammer.HammerId, deviceCredential, token));
        }).AllowAnonymous().RequireRateLimiting("anvil-user");

        // No authorization policy is attached; the local handler identifies the Spark by its
        // credential header instead.
        v1.MapGet("/spark/products/{sparkId:guid}/attachments/{attachmentId:guid}/content", AttachmentContentAsync);
        // Any authenticated caller may read the product version and feature flags.
        app.MapGet("/info", Info).RequireAuthorization();
        // Validity is clamped to 5 through 1440 minutes, so 0 becomes 5 and 10000 becomes 1440.
        // The 24-byte code, 32 Base64url characters, is returned once and stored hashed; the
        // creator falls back to the text director when no name identifier exists.
        v1.MapPost("/auth/invitations", async (CreateSparkInvitationRequest request, ClaimsPrincipal user, ISparkRegistry registry, CancellationToken ct) =>
        {
            var minutes = Math.Clamp(request.ValidForMinutes, 5, 1440);
            var code = Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(24));
            var invitation = new SparkEnrollmentInvitation(Guid.NewGuid(), options.OrganizationId, HashSecret(code),
                user.FindFirstValue(ClaimTypes.NameIdentifier) ?? "director", DateTimeOffset.UtcNow,
                DateTimeOffset.UtcNow.AddMinutes(minutes));
            await registry.CreateInvitationAsync(invitation, ct);
            return Results.Ok(new CreateSparkInvitationResponse(invitation.InvitationId, code, invitation.ExpiresAt));
        }).RequireAuthorization("DirectorMutation");

        // Any authenticated caller may list this organization's Sparks.
        v1.MapGet("/sparks", async (ISparkRegistry registry, CancellationToken ct) =>
            Results.Ok(await registry.GetSparksAsync(options.OrganizationId, ct))).RequireAuthorization();

        // The Anvil address must be absolute HTTPS because it is written into the key file for the
        // Spark; only its scheme, host and port are kept.
        v1.MapPost("/sparks/create", async (CreateSparkRequest request, ClaimsPrincipal user, ISparkRegistry registry, CancellationToken ct) =>
        {
            if (string.IsNullOrWhiteSpace(request.Name)) return Results.BadRequest(new { message = "Give the Spark a friendly name." });
            if (!Uri.TryCreate(request.AnvilUrl, UriKind.Absolute, out var anvilUri) || anvilUri.Scheme != Uri.UriSchemeHttps)
                return Results.BadRequest(new { message = "The Anvil connection address must be an HTTPS address reachable by the Spark." });
            var now = DateTimeOffset.UtcNow;
            // Validity is clamped to 5 through 10080 minutes, seven days; the same expiry goes
            // into the invitation, the key file and the response.
            var expiresAt = now.AddMinutes(Math.Clamp(request.ValidForMinutes, 5, 10080));
            var code = Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(24));
            var invitation = new SparkEnrollmentInvitation(Guid.NewGuid(), options.OrganizationId, HashSecret(code),
                user.FindFirstValue(ClaimTypes.NameIdentifier) ?? "administrator", now, expiresAt);
            await registry.CreateInvitationAsync(invitation, ct);
            // The pending registration's id comes from InvitationGuid over the invitation id; it
            // starts Pending and not connected, with the configured HTTPS port.
            var spark = new SparkRegistration(InvitationGuid(invitation.InvitationId), options.OrganizationId,
                request.Name.Trim(), "Awaiting installation", "Not enrolled", [], [], SparkEnrollmentState.Pending,
                now, null, null, false, [], "Not connected", options.HttpsPort, "Outbound TLS", null,
                null, "", "FullMachineServiceIdentity", null);
            await registry.UpsertPendingAsync(spark, string.Empty, ct);
            // The certificate's SHA-256 hash as hex, or empty in insecure mode.
            var anvilFingerprint = certificate?.GetCertHashString(HashAlgorithmName.SHA256) ?? string.Empty;
            // A version 2 key file holding the address, organization, Spark id and name, the raw
            // enrollment code, the fingerprint and the expiry, serialized to JSON,
            // Base64url-encoded and prefixed forge-spark:.
            var file = new SparkKeyFileToken(2, anvilUri.GetLeftPart(UriPartial.Authority), options.OrganizationId,
                spark.SparkId, spark.Name, code, anvilFingerprint, expiresAt);
            var credential = Base64UrlEncoder.Encode(JsonSerializer.SerializeToUtf8Bytes(file));
            // Characters other than letters and digits become hyphens and edge hyphens are
            // trimmed: "Build Box #1" becomes "Build-Box--1", so the file is
            // Build-Box--1.forge-spark.
            var sanitizedName = new string(spark.Name.Select(character => char.IsLetterOrDigit(character) ? character : '-').ToArray()).Trim('-');
            return Results.Ok(new CreateSparkResponse(spark, sanitizedName + ".forge-spark", "forge-spark:" + credential, expiresAt));
        }).RequireAuthorization("DirectorMutation");
        // The registry revokes first and the organization is compared afterwards; a null result
        // compares as not equal and becomes 404. The broker is notified only after a matching
        // revoke.
        v1.MapPost("/sparks/{sparkId:guid}/revoke", async (Guid sparkId, ClaimsPrincipal user, ISparkRegistry registry, SparkExecutionBroker broker, CancellationToken ct) =>
        {
            var administratorName = user.Identity?.Name ?? "Anvil Administrator";
            var spark = await registry.RevokeAsync(sparkId, administratorName, DateTimeOffset.UtcNow, ct);
            if (spark?.OrganizationId != options.OrganizationId) return Results.NotFound();
            broker.Revoked(sparkId);
            return Results.Ok(spark);
        }).RequireAuthorization("DirectorMutation");
        // Grants are read with one query per user, so the work grows with the number of users.
        v1.MapGet("/users", async (AnvilUserAccessStore users, CancellationToken ct) =>
        {
            var result = new List<AnvilUserView>();
            foreach (var account in await users.GetUsersAsync(options.OrganizationId, ct))
                result.Add(new AnvilUserView(account, (await users.GetEngineerGrantsAsync(account.UserId, ct)).ToArray()));
            return Results.Ok(result);
        }).RequireAuthorization("DirectorMutation");
        v1.MapPut("/users/{userId:guid}", async (Guid userId, UpsertAnvilUserRequest request, AnvilUserAccessStore users, CancellationToken ct) =>
        {
            if (string.IsNullOrWhiteSpace(request.DisplayName) || string.IsNullOrWhiteSpace(request.Email))
                return Results.BadRequest(new { message = "User name and email are required." });
            var current = await users.FindUserAsync(userId, ct);
            // Role becomes Administrator for any casing of that word and EngineeringDirector for
            // every other value. The cost rate is floored at zero, currency defaults to USD and is
            // upper-cased, CreatedAt is kept from an existing account, and RateEffectiveAt takes
            // the request value, else the stored one, else now.
            var account = new AnvilUserAccount(userId, options.OrganizationId, request.DisplayName.Trim(), request.Email.Trim(),
                request.Role.Equals("Administrator", StringComparison.OrdinalIgnoreCase) ? "Administrator" : "EngineeringDirector",
                request.Enabled, current?.CreatedAt ?? DateTimeOffset.UtcNow, Math.Max(0m, request.HumanCostRate),
                string.IsNullOrWhiteSpace(request.RateCurrency) ? "USD" : request.RateCurrency.Trim().ToUpperInvariant(),
                request.RateEffectiveAt ?? current?.RateEffectiveAt ?? DateTimeOffset.UtcNow);
            // The store receives the engineer list as sent, while the response shows it
            // deduplicated; a null list means no grants.
            await users.UpsertUserAsync(account, request.EngineerIds ?? [], ct);
            return Results.Ok(new AnvilUserView(account, (request.EngineerIds ?? []).Distinct().ToArray()));
        }).RequireAuthorization("DirectorMutation");
        // Only an enabled account of this organization can be invited; others get 404. The 32-byte
        // code, 43 Base64url characters, is stored hashed and expires 24 hours later.
        v1.MapPost("/users/{userId:guid}/invitation", async (Guid userId, CreateAnvilUserInvitationRequest request, AnvilUserAccessStore users, CancellationToken ct) =>
        {
            var account = await users.FindUserAsync(userId, ct);
            if (account is null || account.OrganizationId != options.OrganizationId || !account.Enabled) return Results.NotFound();
            var rawCode = Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(32));
            var now = DateTimeOffset.UtcNow;
            var expires = now.AddHours(24);
            await users.CreateInvitationAsync(new AnvilUserInvitation(Guid.NewGuid(), options.OrganizationId, userId, HashSecret(rawCode), now, expires), ct);
            // The address must be absolute HTTPS; only scheme, host and port go into the version 1
            // key file, together with the raw code, the certificate fingerprint and the expiry,
            // prefixed forge-user:.
            if (!Uri.TryCreate(request.AnvilUrl, UriKind.Absolute, out var address) || address.Scheme != Uri.UriSchemeHttps)
                return Results.BadRequest(new { message = "A reachable HTTPS Anvil address is required." });
            var anvilUrl = address.GetLeftPart(UriPartial.Authority);
            var fingerprint = certificate?.GetCertHashString(HashAlgorithmName.SHA256) ?? string.Empty;
            var file = new HammerUserKeyFileToken(1, anvilUrl, options.OrganizationId, rawCode, fingerprint, expires);
            var credential = "forge-user:" + Base64UrlEncoder.Encode(JsonSerializer.SerializeToUtf8Bytes(file));
            // File name uses the same hyphen rule as Spark key files, with the .forge-invite
            // extension.
            var sanitizedName = new string(account.DisplayName.Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray()).Trim('-');
            return Results.Ok(new CreateAnvilUserInvitationResponse(sanitizedName + ".forge-invite", credential, expires));
        }).RequireAuthorization("DirectorMutation");
        // The engineer id comes from the request body, which the route-based grant middleware does
        // not see, so access for that id is checked here: the configured director passes, others
        // need a grant or get 403.
        v1.MapPost("/products/{engineerId:guid}/attachments", async (UploadEngineeringAttachmentRequest request, ClaimsPrincipal principal,
            AnvilAttachmentStore attachments, IEngineerRegistry engineers,
            AnvilUserAccessStore users, CancellationToken ct) =>
        {
            if (request.EngineerId == Guid.Empty || string.IsNullOrWhiteSpace(request.FileName) || string.IsNullOrWhiteSpace(request.ContentBase64))
                return Results.BadRequest(new { message = "Engineer, file name, and file content are required." });
            var engineer = await VerifiedEngineerAsync(request.EngineerId, options, engineers, ct);
            if (engineer is null) return Results.NotFound();
            var directorIdentity = VerifiedDirector(principal);
            if (directorIdentity.Id != options.DirectorId && !await users.CanAccessEngineerAsync(directorIdentity.Id, request.EngineerId, ct))
                return Results.Forbid();
            // Invalid Base64 becomes 400 with a fixed message; an InvalidDataException from the
            // store is returned with its own message.
            try
            {
                return Results.Ok(await attachments.SaveAsync(options.OrganizationId, request, directorIdentity.DisplayName, ct));
            }
            catch (FormatException) { return Results.BadRequest(new { message = "The attachment content is not valid Base64 data." }); }
            catch (InvalidDataException exception) { return Results.BadRequest(new { message = exception.Message }); }
        }).RequireAuthorization();
        // Route and body Spark ids must agree and the organization must be this one. An
        // InvalidOperationException from the broker becomes 409, and cancellation, including the
        // caller disconnecting, becomes 504.
        v1.MapPost("/spark/sparks/{sparkId:guid}/execute", async (Guid sparkId, SparkExecutionRequest request, SparkExecutionBroker broker, CancellationToken ct) =>
        {
            if (request.SparkId != sparkId || request.OrganizationId != options.OrganizationId) return Results.BadRequest(new { message = "Spark or organization identity mismatch." });
            try { return Results.Ok(await broker.ExecuteAsync(request, ct)); }
            catch (InvalidOperationException exception) { return Results.Conflict(new { message = exception.Message }); }
            catch (OperationCanceledException) { return Results.StatusCode(StatusCodes.Status504GatewayTimeout); }
        }).RequireAuthorization("TrustedOnboardingClient");
        // Every endpoint on this group requires the Director policy: an EngineeringDirector or
        // Administrator role plus this organization's claim.
        var api = app.MapGroup("/api/v1").RequireAuthorization("Director");
        // Archived engineers are hidden unless includeArchived is true. The configured director
        // sees all the rest; any other user sees only granted engineers.
        api.MapGet("/engineers", async (bool? includeArchived, ClaimsPrincipal principal, IEngineerRegistry registry, AnvilUserAccessStore users, CancellationToken ct) =>
        {
            var engineers = (await registry.GetEngineersAsync(options.OrganizationId, ct))
                .Where(e => includeArchived == true || e.OperationalState != EngineerOperationalState.Archived).ToArray();
            (Guid directorId, _) = VerifiedDirector(principal);
            if (directorId == options.DirectorId) return Results.Ok(engineers);
            var grants = await users.GetEngineerGrantsAsync(directorId, ct);
            return Results.Ok(engineers.Where(engineer => grants.Contains(engineer.EngineerId)));
        });
        api.MapGet("/modules", async (IModuleStore modules, CancellationToken ct) => Results.Ok(await modules.GetModulesAsync(options.OrganizationId, ct)));
        // Records of another organization return 404, as if absent; the same pattern repeats for
        // the single-record reads below.
        api.MapGet("/modules/{moduleId:guid}", async (Guid moduleId, IModuleStore modules, CancellationToken ct) => await modules.GetModuleAsync(moduleId, ct) is { } result && result.OrganizationId == options.OrganizationId ? Results.Ok(result) : Results.NotFound());
        api.MapPost("/modules", createModule);
        // PATCH and PUT both replace the whole module with the body after checking route id and
        // organization; UpdatedAt is stamped here and the stored record is read back.
        api.MapMethods("/modules/{moduleId:guid}", ["PATCH", "PUT"], async (Guid moduleId, EngineeringModule module, IModuleStore modules, CancellationToken ct) =>
        {
            if (module.ModuleId != moduleId || module.OrganizationId != options.OrganizationId) return Results.BadRequest(new { message = "Module identity does not match this Anvil." });
            await modules.UpsertModuleAsync(module with { UpdatedAt = DateTimeOffset.UtcNow }, ct);
            return Results.Ok(await modules.GetModuleAsync(moduleId, ct));
        });
        api.MapGet("/modules/{moduleId:guid}/knowledge", async (Guid moduleId, IModuleStore modules, CancellationToken ct) =>
            await modules.GetModuleAsync(moduleId, ct) is { OrganizationId: var moduleOrganization } && moduleOrganization == options.OrganizationId
                ? Results.Ok(await modules.GetModuleKnowledgeAsync(moduleId, ct)) : Results.NotFound());
        // Title, content and evidence are trimmed; the entry gets a new id and the current time.
        api.MapPost("/modules/{moduleId:guid}/knowledge", async (Guid moduleId, CreateModuleKnowledgeRequest request, IModuleStore modules, CancellationToken ct) =>
        {
            if (await modules.GetModuleAsync(moduleId, ct) is not { OrganizationId: var owner } || owner != options.OrganizationId) return Results.NotFound();
            ModuleKnowledgeEntry entry = new(Guid.NewGuid(), options.OrganizationId, moduleId, request.Kind, request.Title.Trim(), request.Content.Trim(), request.Evidence.Trim(), request.SourceEngineerId, request.SourceMissionId, request.Commit, request.Verified, request.Protected, DateTimeOffset.UtcNow);
            await modules.AppendModuleKnowledgeAsync(entry, ct);
            return Results.Created($"/api/v1/modules/{moduleId:D}/knowledge/{entry.KnowledgeId:D}", entry);
        });
        // Module and engineer must both belong to this organization. Only approved answers of the
        // current interview are copied, as verified Interview entries carrying each answer's
        // protected flag.
        api.MapPost("/modules/{moduleId:guid}/knowledge/import-engineer-interview/{engineerId:guid}", async (Guid moduleId, Guid engineerId,
            IModuleStore modules, IEngineerRegistry engineers, IKnowledgeInterviewStore knowledge, CancellationToken ct) =>
        {
            if (await modules.GetModuleAsync(moduleId, ct) is not { OrganizationId: var ownerOrganization } || ownerOrganization != options.OrganizationId) return Results.NotFound();
            if (await engineers.GetEngineerAsync(engineerId, ct) is not { OrganizationId: var engineerOrganization } || engineerOrganization != options.OrganizationId) return Results.NotFound();
            KnowledgeInterview? interview = await knowledge.GetCurrentAsync(engineerId, ct);
            if (interview is null) return Results.BadRequest(new { message = "The selected engineer has no knowledge interview to migrate." });

            var existingKnowledge = await modules.GetModuleKnowledgeAsync(moduleId, ct);
            // The provenance names the interview id and version and goes into each entry's
            // evidence, followed by the question id; for version 3 and question q7 the evidence
            // ends with "version 3, question q7.".
            string provenance = $"Migrated from engineer knowledge interview {interview.InterviewId:D}, version {interview.Version}";
            int migrated = 0;
            foreach (var answer in interview.Answers.Where(answer => answer.Disposition == KnowledgeDisposition.Approved))
            {
                // An answer is skipped when an existing entry's evidence contains this provenance
                // and its title equals the question exactly, so rerunning the same interview
                // version adds nothing. The existing list is read once, before the loop.
                if (existingKnowledge.Any(entry =>
                    entry.Evidence.Contains(provenance, StringComparison.OrdinalIgnoreCase)
                    && entry.Title.Equals(answer.Question, StringComparison.Ordinal))) continue;

                await modules.AppendModuleKnowledgeAsync(new ModuleKnowledgeEntry(
                    Guid.NewGuid(), options.OrganizationId, moduleId,
                    ModuleKnowledgeKind.Interview,
                    answer.Question,
                    answer.Answer,
                    provenance + ", question " + answer.QuestionId + ".",
                    engineerId,
                    SourceMissionId: null,
                    Commit: null,
                    Verified: true,
                    answer.IsProtected,
                    DateTimeOffset.UtcNow), ct);
                migrated++;
            }
            // The response reports how many entries this call added.
            return Results.Ok(new { moduleId, engineerId, migrated, interview.InterviewId, interview.Version });
        });
        // Optional moduleId narrows the list to one module.
        api.MapGet("/module-releases", async (Guid? moduleId, IModuleStore modules, CancellationToken ct) => Results.Ok(await modules.GetReleaseCandidatesAsync(options.OrganizationId, moduleId, ct)));
        api.MapGet("/module-releases/{releaseCandidateId:guid}", async (Guid releaseCandidateId, IModuleStore modules, CancellationToken ct) =>
            await modules.GetReleaseCandidateAsync(releaseCandidateId, ct) is { } release && release.OrganizationId == options.OrganizationId ? Results.Ok(release) : Results.NotFound());
        // Module and mission must belong to this organization; the new candidate starts InReview,
        // null lists become empty arrays, and platform version and rollback plan are trimmed.
        api.MapPost("/module-releases", async (CreateReleaseCandidateRequest request, IModuleStore modules, IMissionStore missions, CancellationToken ct) =>
        {
            if (await modules.GetModuleAsync(request.ModuleId, ct) is not { OrganizationId: var moduleOrganization } || moduleOrganization != options.OrganizationId) return Results.BadRequest(new { message = "Release module does not belong to this Anvil." });
            if (await missions.GetMissionAsync(request.MissionId, ct) is not { OrganizationId: var missionOrganization } || missionOrganization != options.OrganizationId) return Results.BadRequest(new { message = "Release mission does not belong to this Anvil." });
            DateTimeOffset now = DateTimeOffset.UtcNow;
            ModuleReleaseCandidate release = new(Guid.NewGuid(), options.OrganizationId, request.ModuleId, request.MissionId, request.ImplementingEngineerId, ModuleReleaseStatus.InReview, request.PlatformVersion.Trim(), request.Commits ?? Array.Empty<string>(), request.ChangedFiles ?? Array.Empty<string>(), request.ValidationEvidence ?? Array.Empty<string>(), request.AffectedPlatformContracts ?? Array.Empty<string>(), request.RollbackPlan.Trim(), request.ArtifactHashes ?? Array.Empty<string>(), now, now);
            await modules.UpsertReleaseCandidateAsync(release, ct);
            return Results.Created($"/api/v1/module-releases/{release.ReleaseCandidateId:D}", release);
        });
        api.MapGet("/organization", async (IOrganizationRegistry registry, CancellationToken ct) => await registry.GetOrganizationAsync(options.OrganizationId, ct) is { } result ? Results.Ok(result) : Results.NotFound());
        // The body must carry this Anvil's organization id; the stored record is read back after
        // saving.
        api.MapPut("/organization", async (Organization organization, IOrganizationRegistry registry, CancellationToken ct) =>
        {
            if (organization.Id != options.OrganizationId) return Results.BadRequest(new { message = "This Anvil accepts only its configured organization identifier." });
            await registry.UpsertOrganizationAsync(organization, ct);
            return Results.Ok(await registry.GetOrganizationAsync(organization.Id, ct));
        });
        api.MapGet("/llm-configuration", async (IOrganizationConfigurationProvider provider, CancellationToken ct) => await provider.GetAsync(options.OrganizationId, ct) is { } configuration ? Results.Ok(configuration) : Results.NotFound());
        // The prefix check is ordinal, so "Secret:x" is rejected just like a raw key.
        api.MapPut("/llm-configuration", async (OrganizationConfiguration configuration, IOrganizationConfigurationProvider provider, CancellationToken ct) =>
        {
            if (configuration.OrganizationId != options.OrganizationId) return Results.BadRequest(new { message = "Configuration organization does not match this Anvil." });
            if (!configuration.SecretReference.StartsWith("secret:", StringComparison.Ordinal)) return Results.BadRequest(new { message = "AI credentials must be stored as a secret: reference; secret material is rejected." });
            return Results.Ok(await provider.SaveAsync(configuration, ct));
        });
        // Resolves a secret reference through the vault for Director-policy callers: a missing
        // secret file becomes 404, an InvalidOperationException 503 with its message.
        api.MapPost("/org-secrets/resolve", async (SecretResolutionRequest request, CertificateSecretVault vault, CancellationToken ct) =>
        {
            try
            {
                return Results.Ok(new SecretResolutionResponse(await vault.ResolveAsync(options.OrganizationId, request.SecretReference, ct)));
            }
            catch (FileNotFoundException)
            {
                return Results.NotFound(new { message = "The configured Anvil secret was not found." });
            }
            catch (InvalidOperationException exception)
            {
                return Results.Problem(exception.Message, statusCode: StatusCodes.Status503ServiceUnavailable);
            }
        });
        api.MapGet("/customers", async (IPlatformOperationsStore store, CancellationToken ct) => Results.Ok(await store.GetCustomersAsync(options.OrganizationId, ct)));
        // New customers start as Prospect, with creation and update times equal.
        api.MapPost("/customers", async (CreateCustomerRequest request, IPlatformOperationsStore store, CancellationToken ct) =>
        {
            var now = DateTimeOffset.UtcNow;
            var customer = new CustomerAccount(Guid.NewGuid(), options.OrganizationId, request.Name.Trim(), request.BillingEmail.Trim(), request.CustomerPortalEnabled, CustomerStatus.Prospect, now, now);
            await store.UpsertCustomerAsync(customer, ct);
            return Results.Created($"/api/v1/customers/{customer.CustomerId:D}", customer);
        });
        // The whole customer record is replaced after the id checks, with UpdatedAt stamped.
        api.MapPatch("/customers/{customerId:guid}", async (Guid customerId, CustomerAccount customer, IPlatformOperationsStore store, CancellationToken ct) =>
        {
            if (customer.CustomerId != customerId || customer.OrganizationId != options.OrganizationId) return Results.BadRequest(new { message = "Customer identity does not match this Anvil." });
            await store.UpsertCustomerAsync(customer with { UpdatedAt = DateTimeOffset.UtcNow }, ct);
            return Results.Ok(await store.GetCustomerAsync(customerId, ct));
        });
        api.MapGet("/projects", async (IPlatformOperationsStore store, CancellationToken ct) => Results.Ok(await store.GetProjectsAsync(options.OrganizationId, ct)));
        // A customer, when given, must belong to this organization. Rates are floored at zero,
        // currency defaults to USD and is upper-cased, and both target URLs go through TrimUrl.
        api.MapPost("/projects", async (CreateProjectRequest request, IPlatformOperationsStore store, CancellationToken ct) =>
        {
            if (request.CustomerId is { } customerId) { var customer = await store.GetCustomerAsync(customerId, ct); if (customer is null || customer.OrganizationId != options.OrganizationId) return Results.BadRequest(new { message = "Project customer does not belong to this Anvil." }); }
            var now = DateTimeOffset.UtcNow;
            var project = new EngineeringProject(Guid.NewGuid(), options.OrganizationId, request.CustomerId, request.Name.Trim(), request.Description.Trim(), request.BillingModel, Math.Max(0, request.HourlyRate), Math.Max(0, request.FixedFee), string.IsNullOrWhiteSpace(request.Currency) ? "USD" : request.Currency.Trim().ToUpperInvariant(), true, now, now, TrimUrl(request.DevelopmentUrl), TrimUrl(request.ProductionUrl));
            await store.UpsertProjectAsync(project, ct);
            return Results.Created($"/api/v1/projects/{project.ProjectId:D}", project);
        });
        api.MapPatch("/projects/{projectId:guid}", async (Guid projectId, EngineeringProject project, IPlatformOperationsStore store, CancellationToken ct) =>
        {
            if (project.ProjectId != projectId || project.OrganizationId != options.OrganizationId) return Results.BadRequest(new { message = "Project identity does not match this Anvil." });
            await store.UpsertProjectAsync(project with { UpdatedAt = DateTimeOffset.UtcNow }, ct);
            return Results.Ok(await store.GetProjectAsync(projectId, ct));
        });
        // The project's organization is checked before its workbook is returned.
        api.MapGet("/projects/{projectId:guid}/workbook", async (Guid projectId, IPlatformOperationsStore projects, IProjectWorkbookStore workbook, CancellationToken ct) =>
        {
            var project = await projects.GetProjectAsync(projectId, ct);
            return project is null || project.OrganizationId != options.OrganizationId
                ? Results.NotFound()
                : Results.Ok(await workbook.GetWorkbookAsync(projectId, ct));
        });
        api.MapPost("/projects/{projectId:guid}/workbook", async (Guid projectId, CreateWorkbookItemRequest request,
            ClaimsPrincipal user, IPlatformOperationsStore projects, IProjectWorkbookStore workbook, CancellationToken ct) =>
        {
            var project = await projects.GetProjectAsync(projectId, ct);
            if (project is null || project.OrganizationId != options.OrganizationId) return Results.NotFound();
            if (string.IsNullOrWhiteSpace(request.Title)) return Results.BadRequest(new { message = "Workbook item title is required." });

            var now = DateTimeOffset.UtcNow;
            // Contributors are deduplicated, estimates floored at zero and the second minutes
            // value starts at 0. Verified is forced true for every type except Requirement, which
            // keeps the requested value.
            var item = new ProjectWorkbookItem(
                Guid.NewGuid(), options.OrganizationId, projectId, request.ParentItemId, request.Type, request.Title.Trim(), request.Details.Trim(),
                request.Status, request.Priority, request.TargetDate, Math.Max(0, request.EstimatedMinutes), 0,
                request.AccountableEngineerId, (request.ContributorEngineerIds ?? Array.Empty<Guid>()).Distinct().ToArray(), request.LinkedMissionId,
                request.Type != WorkbookItemType.Requirement || request.Verified, user.Identity?.Name ?? "Engineering Director",
                now, now, request.SortOrder);
            await workbook.UpsertWorkbookItemAsync(item, ct);
            return Results.Created($"/api/v1/projects/{projectId:D}/workbook/{item.ItemId:D}", item);
        });
        // Route ids and organization must match the body; the item is then replaced whole and read
        // back.
        api.MapPatch("/projects/{projectId:guid}/workbook/{itemId:guid}", async (Guid projectId, Guid itemId,
            ProjectWorkbookItem item, IProjectWorkbookStore workbook, CancellationToken ct) =>
        {
            if (item.ItemId != itemId || item.ProjectId != projectId || item.OrganizationId != options.OrganizationId)
                return Results.BadRequest(new { message = "Workbook item identity does not match this project." });
            await workbook.UpsertWorkbookItemAsync(item with { UpdatedAt = DateTimeOffset.UtcNow }, ct);
            return Results.Ok(await workbook.GetWorkbookItemAsync(itemId, ct));
        });
        api.MapGet("/module-releases/{releaseCandidateId:guid}/reviews", async (Guid releaseCandidateId, IModuleStore modules, CancellationToken ct) =>
        {
            var release = await modules.GetReleaseCandidateAsync(releaseCandidateId, ct);
            return release is not null && release.OrganizationId == options.OrganizationId
                ? Results.Ok(await modules.GetPlatformReviewsAsync(releaseCandidateId, ct))
                : Results.NotFound();
        });

        // Appends the review first, then sets the release status from its disposition and records
        // the review as the latest.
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
            await modules.AppendPlatformReviewAsync(review, ct);

            // Approved maps to PlatformApproved, ApprovedWithConditions to ConditionallyApproved,
            // and every other disposition to PlatformRejected.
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
            return Results.Created($"/api/v1/module-releases/{releaseCandidateId:D}/reviews/{review.ReviewId:D}", review);
        });

        // Final approval is allowed only from PlatformApproved; ConditionallyApproved, InReview
        // and rejected releases get 409.
        api.MapPost("/module-releases/{releaseCandidateId:guid}/approve", async (
            Guid releaseCandidateId, ClaimsPrincipal principal, IModuleStore modules, CancellationToken ct) =>
        {
            var release = await modules.GetReleaseCandidateAsync(releaseCandidateId, ct);
            if (release is null || release.OrganizationId != options.OrganizationId) return Results.NotFound();
            if (release.Status != ModuleReleaseStatus.PlatformApproved) return Results.Conflict(new { message =
                "A current approved platform review is required." });

            var approved = release with { Status = ModuleReleaseStatus.Approved, UpdatedAt = DateTimeOffset.UtcNow };
            await modules.UpsertReleaseCandidateAsync(approved, ct);
            return Results.Ok(approved);
        });

        // Returns 404 until a sentinel configuration exists for this organization.
        api.MapGet("/sentinel", async (ISentinelConfigurationStore sentinel, CancellationToken ct) =>
        {
            var configuration = await sentinel.GetAsync(options.OrganizationId, ct);
            return configuration is null ? Results.NotFound() : Results.Ok(configuration);
        });

        // Updates only an existing configuration, and its engineer id may not change. UpdatedBy
        // comes from the verified director's display name.
        api.MapPut("/sentinel", async (SentinelConfiguration requested, ClaimsPrincipal principal,
            ISentinelConfigurationStore sentinel, IEngineerRegistry engineers, CancellationToken ct) =>
        {
            var existing = await sentinel.GetAsync(options.OrganizationId, ct);
            if (existing is null) return Results.NotFound();
            if (requested.OrganizationId != options.OrganizationId || requested.EngineerId != existing.EngineerId)
            {
                return Results.BadRequest(new { message = "Sentinel identity does not belong to this Anvil." });
            }

            var actor = VerifiedDirector(principal);
            var saved = requested with
            {
                UpdatedAt = DateTimeOffset.UtcNow,
                UpdatedBy = actor.DisplayName,
                // Authority to repair is intentionally one-way from the Director through Anvil.
                RepairRequiresExplicitDirection = true
            };
            await sentinel.SaveAsync(saved, ct);

            // After saving, the sentinel's engineer profile follows the mode: WindDown and Active
            // map across, any other mode sets Standby, and IsBuiltIn is forced true.
            var profile = await engineers.GetEngineerAsync(existing.EngineerId, ct);
            if (profile is not null)
            {
                var state = saved.Mode switch
                {
                    SentinelOperatingMode.WindDown => EngineerOperationalState.WindDown,
                    SentinelOperatingMode.Active => EngineerOperationalState.Active,
                    _ => EngineerOperationalState.Standby
                };
                await engineers.UpsertEngineerAsync(profile with { OperationalState = state, IsBuiltIn = true }, ct);
            }

            return Results.Ok(saved);
        });

        // A null from VerifiedEngineerAsync becomes 404, here and in the engineer routes below.
        api.MapGet("/engineers/{engineerId:guid}", async (Guid engineerId, IEngineerRegistry registry, CancellationToken ct) =>
        {
            var engineer = await VerifiedEngineerAsync(engineerId, options, registry, ct);
            return engineer is null ? Results.NotFound() : Results.Ok(engineer);
        }).WithName("GetAnvilEngineer");

        // Organization and engineer must both carry this organization id; validation issues come
        // back with 400, and onboarding writes its package into the packages folder created at
        // startup.
        api.MapPost("/engineers/onboarding", async (EngineerOnboardingRequest request, IEngineerOnboardingService onboarding, CancellationToken ct) =>
        {
            if (request.Organization.Id != options.OrganizationId ||
                request.Engineer.OrganizationId != options.OrganizationId)
            {
                return Results.BadRequest(new { message = "Onboarding data does not belong to this Anvil." });
            }

            var validation = await onboarding.ValidateAsync(request, ct);
            if (!validation.IsValid) return Results.BadRequest(new { message = "Onboarding validation failed.", validation.Issues });

            var result = await onboarding.OnboardAsync(request, Path.Combine(options.DataDirectory, "packages"), ct);
            return Results.Created($"/api/v1/engineers/{result.Engineer.EngineerId:D}", result);
        }).WithName("OnboardAnvilEngineer");
        // With no active checkout, a non-Active engineer reports its state name and an Active one
        // Available; with an active checkout the reply is CheckedOut and the checkout, whatever
        // the state.
        api.MapGet("/engineers/{engineerId:guid}/availability", async (Guid engineerId, IEngineerRegistry engineers, IEngineerCheckoutStore checkouts, CancellationToken ct) =>
        {
            var engineer = await VerifiedEngineerAsync(engineerId, options, engineers, ct);
            if (engineer is null) return Results.NotFound();
            var active = await checkouts.GetActiveAsync(engineerId, ct);
            if (active is null && engineer.OperationalState != EngineerOperationalState.Active)
            {
                return Results.Ok(new { availability = engineer.OperationalState.ToString(), engineerId });
            }

            return active is null
                ? Results.Ok(new { availability = "Available", engineerId })
                : Results.Ok(new { availability = "CheckedOut", checkout = active });
        });

        // Checks run in order: the engineer must exist and be Active, the client identity must be
        // present, then the caller needs a grant or must be the configured director.
        api.MapPost("/engineers/{engineerId:guid}/checkout", async (
            Guid engineerId,
            CheckoutEngineerRequest request,
            ClaimsPrincipal user,
            IEngineerRegistry engineers,
            IEngineerCheckoutStore checkouts,
            AnvilUserAccessStore users,
            CancellationToken ct) =>
        {
            var engineer = await VerifiedEngineerAsync(engineerId, options, engineers, ct);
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

            var director = VerifiedDirector(user);
            var delegated = await users.CanAccessEngineerAsync(director.Id, engineerId, ct);
            if (!delegated && director.Id != options.DirectorId)
                return Results.Forbid();
            // Checkouts are requested for 15 minutes; a refused decision is returned with 409 so
            // the client sees its reason.
            var decision = await checkouts.TryCheckoutAsync(
                new EngineerCheckoutRequest(
                    options.OrganizationId, engineerId, director.Id, director.DisplayName,
                    request.ClientId, request.ClientName),
                TimeSpan.FromMinutes(15), ct);
            return decision.Approved ? Results.Ok(decision) : Results.Conflict(decision);
        });

        // Renewal asks for another 15 minutes; the store decides from checkout id, caller id and
        // client id, and a refusal becomes 409.
        api.MapPost("/engineers/{engineerId:guid}/checkouts/{checkoutId:guid}/renew", async (
            Guid engineerId,
            Guid checkoutId,
            CheckoutEngineerRequest request,
            ClaimsPrincipal user,
            IEngineerRegistry engineers,
            IEngineerCheckoutStore checkouts,
            CancellationToken ct) =>
        {
            var engineer = await VerifiedEngineerAsync(engineerId, options, engineers, ct);
            if (engineer is null) return Results.NotFound();
            var director = VerifiedDirector(user);
            var decision = await checkouts.RenewAsync(
                checkoutId, director.Id, request.ClientId, TimeSpan.FromMinutes(15), ct);
            return decision.Approved ? Results.Ok(decision) : Results.Conflict(decision);
        });

        // The store releases the checkout only for the given caller and client; a mismatch or
        // inactive checkout gives 409.
        api.MapPost("/engineers/{engineerId:guid}/checkouts/{checkoutId:guid}/check-in", async (
            Guid engineerId,
            Guid checkoutId,
            CheckoutEngineerRequest request,
            ClaimsPrincipal user,
            IEngineerRegistry engineers,
            IEngineerCheckoutStore checkouts,
            CancellationToken ct) =>
        {
            var engineer = await VerifiedEngineerAsync(engineerId, options, engineers, ct);
            if (engineer is null) return Results.NotFound();
            var director = VerifiedDirector(user);
            var released = await checkouts.CheckInAsync(checkoutId, director.Id, request.ClientId, ct);
            return released
                ? Results.Ok(new { availability = "Available", engineerId })
                : Results.Conflict(new { reason = "CheckoutMismatch", message = "This checkout belongs to another Hammer session or is no longer active." });
        });

        // The checkout must be the engineer's current one, or 404; only the director holding it or
        // the configured director may force it.
        api.MapPost("/engineers/{engineerId:guid}/checkouts/{checkoutId:guid}/force-check-in", async (
            Guid engineerId,
            Guid checkoutId,
            ClaimsPrincipal user,
            IEngineerRegistry engineers,
            IEngineerCheckoutStore checkouts,
            IPlatformOperationsStore operations,
            CancellationToken ct) =>
        {
            var engineer = await VerifiedEngineerAsync(engineerId, options, engineers, ct);
            if (engineer is null) return Results.NotFound();

            var director = VerifiedDirector(user);
            var active = await checkouts.GetActiveAsync(engineerId, ct);
            if (active is null || active.CheckoutId != checkoutId) return Results.NotFound();
            if (active.EngineeringDirectorId != director.Id && director.Id != options.DirectorId)
                return Results.Forbid();

            // Abandoned work has not reached customer acceptance or billing authorization.
            // End it without creating a charge so the engineer can be reassigned cleanly.
            var sessions = await operations.GetSessionsAsync(options.OrganizationId, engineerId, ct);
            // Only Open sessions of this checkout are cancelled, each stamped with an end time and
            // a note naming the releasing director.
            foreach (var session in sessions.Where(item => item.CheckoutId == checkoutId && item.Status == EngineeringSessionStatus.Open))
            {
                await operations.UpsertSessionAsync(session with
                {
                    Status = EngineeringSessionStatus.Cancelled,
                    EndedAt = DateTimeOffset.UtcNow,
                    Notes = $"Abandoned checkout released by {director.DisplayName}. No customer billing was generated."
                }, ct);
            }

            // The holder's id is passed rather than the caller's; a false result, such as the
            // checkout changing since it was read, becomes 409.
            var released = await checkouts.ForceCheckInAsync(checkoutId, active.EngineeringDirectorId, ct);
            return released
                ? Results.Ok(new { availability = "Available", engineerId })
                : Results.Conflict(new { reason = "CheckoutMismatch", message = "The checkout changed before it could be released." });
        });

        // Limit falls back to 100 and is capped at 500 through Clamp.
        api.MapGet("/engineers/{engineerId:guid}/checkouts", async (
            Guid engineerId, int? limit, IEngineerRegistry engineers, IEngineerCheckoutStore checkouts, CancellationToken ct) =>
        {
            var engineer = await VerifiedEngineerAsync(engineerId, options, engineers, ct);
            return engineer is null ? Results.NotFound()
                : Results.Ok(await checkouts.GetCheckoutHistoryAsync(engineerId, Clamp(limit, 100, 500), ct));
        });

        // Optional engineerId narrows the list to one engineer.
        api.MapGet("/sessions", async (Guid? engineerId, IPlatformOperationsStore store, CancellationToken ct) =>
            Results.Ok(await store.GetSessionsAsync(options.OrganizationId, engineerId, ct)));

        // A session needs the engineer's active checkout, whose id matches the request and whose
        // holder is the caller; a given project must belong to this organization.
        api.MapPost("/engineers/{engineerId:guid}/sessions", async (
            Guid engineerId, StartEngineeringSessionRequest request, ClaimsPrincipal user,
            IEngineerRegistry engineers, IEngineerCheckoutStore checkouts, IPlatformOperationsStore store, CancellationToken ct) =>
        {
            var engineer = await VerifiedEngineerAsync(engineerId, options, engineers, ct);
            if (engineer is null) return Results.NotFound();
            var checkout = await checkouts.GetActiveAsync(engineerId, ct);
            var director = VerifiedDirector(user);
            if (checkout is null || checkout.CheckoutId != request.CheckoutId || checkout.EngineeringDirectorId != director.Id)
                return Results.Conflict(new { message = "An active checkout owned by this Engineering Director is required." });
            if (request.ProjectId is { } projectId)
            {
                var requestedProject = await store.GetProjectAsync(projectId, ct);
                if (requestedProject is null || requestedProject.OrganizationId != options.OrganizationId) return Results.BadRequest(new { message = "Session project does not belong to this Anvil." });
            }

            var project = request.ProjectId is null ? null : await store.GetProjectAsync(request.ProjectId.Value, ct);

            // The session takes customer and project ids from the project, starts Open with zero
            // counters and cost, and keeps the requested billable flag.
            var session = new EngineeringSessionRecord(
                Guid.NewGuid(), options.OrganizationId, engineerId, checkout.CheckoutId, director.Id, checkout.ClientId,
                project?.CustomerId, project?.ProjectId, EngineeringSessionStatus.Open, DateTimeOffset.UtcNow, null, 0, 0, 0, 0m, request.Billable);
            await store.UpsertSessionAsync(session, ct);
            return Results.Created($"/api/v1/sessions/{session.SessionId:D}", session);
        });
        api.MapPost("/sessions/{sessionId:guid}/complete", completeSession);
        // Optional customerId narrows the billing records.
        api.MapGet("/billing", async (Guid? customerId, IPlatformOperationsStore store, CancellationToken ct) =>
            Results.Ok(await store.GetBillingAsync(options.OrganizationId, customerId, ct)));
        api.MapGet("/missions/{missionId:guid}/reviews", async (
            Guid missionId, IMissionStore missions, IPlatformOperationsStore store, CancellationToken ct) =>
        {
            var mission = await missions.GetMissionAsync(missionId, ct);
            return mission is not null && mission.OrganizationId == options.OrganizationId
                ? Results.Ok(await store.GetReviewsAsync(missionId, ct))
                : Results.NotFound();
        });

        // Mission, engineer and organization ids in the review body must match the stored mission;
        // the review is then appended and 202 returned.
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
            if (review.MissionId != missionId || review.EngineerId != mission.EngineerId || review.OrganizationId != mission.OrganizationId)
            {
                return Results.BadRequest(new { message = "Review ownership does not match the mission." });
            }

            await store.AppendReviewAsync(review, ct);
            return Results.Accepted();
        });

        // Rules of engagement reads check the engineer through VerifiedEngineerAsync first.
        api.MapGet("/engineers/{engineerId:guid}/rules-of-engagement", async (Guid engineerId, IEngineerRegistry engineers, IRulesOfEngagementStore store, CancellationToken ct) =>
        {
            var engineer = await VerifiedEngineerAsync(engineerId, options, engineers, ct);
            return engineer is null ? Results.NotFound() : Results.Ok(await store.GetCurrentAsync(engineerId, ct));
        });

        api.MapGet("/engineers/{engineerId:guid}/rules-of-engagement/history", async (Guid engineerId, IEngineerRegistry engineers, IRulesOfEngagementStore store, CancellationToken ct) =>
        {
            var engineer = await VerifiedEngineerAsync(engineerId, options, engineers, ct);
            return engineer is null ? Results.NotFound() : Results.Ok(await store.GetHistoryAsync(engineerId, ct));
        });
        // Handled by the assignEngineer local function below.
        api.MapPut("/engineers/{engineerId:guid}", assignEngineer);
        api.MapAuthorityReviews(options);
        api.MapGet("/customers/{customerId:guid}", async (Guid customerId, IPlatformOperationsStore store, CancellationToken ct) => await store.GetCustomerAsync(customerId, ct) is { } customer && customer.OrganizationId == options.OrganizationId ? Results.Ok(customer) : Results.NotFound());
        api.MapGet("/projects/{projectId:guid}", async (Guid projectId, IPlatformOperationsStore store, CancellationToken ct) => await store.GetProjectAsync(projectId, ct) is { } project && project.OrganizationId == options.OrganizationId ? Results.Ok(project) : Results.NotFound());
        api.MapGet("/sessions/{sessionId:guid}", async (Guid sessionId, IPlatformOperationsStore store, CancellationToken ct) => await store.GetSessionRecordAsync(sessionId, ct) is { } session && session.OrganizationId == options.OrganizationId ? Results.Ok(session) : Results.NotFound());
        api.MapGet("/workbook/{itemId:guid}", async (Guid itemId, IProjectWorkbookStore workbook, CancellationToken ct) => await workbook.GetWorkbookItemAsync(itemId, ct) is { } item && item.OrganizationId == options.OrganizationId ? Results.Ok(item) : Results.NotFound());

        // One EndpointHandlers instance serves all of the routes below; its methods are mapped as
        // method groups under the Director-policy group.
        var handlers = new EndpointHandlers(options);
        api.MapPost("/engineers/{engineerId:guid}/rules-of-engagement", handlers.AppendRulesOfEngagement);
        api.MapGet("/engineers/{engineerId:guid}/knowledge", handlers.GetKnowledgeInterview);
        api.MapPost("/engineers/{engineerId:guid}/knowledge", handlers.AppendKnowledgeInterview);
        api.MapGet("/engineers/{engineerId:guid}/workspace-discovery", handlers.GetWorkspaceDiscovery);
        api.MapPut("/engineers/{engineerId:guid}/workspace-discovery", handlers.ImportWorkspaceDiscovery);
        api.MapPost("/engineers/{engineerId:guid}/workspace-discovery/verify", handlers.VerifyWorkspaceDiscovery);
        api.MapPost("/engineers/{engineerId:guid}/workspace-discovery/assignment", handlers.ConfigureConnectWorkspace);
        api.MapGet("/engineers/{engineerId:guid}/workspace-discovery/ssh-executor", handlers.GetConnectWorkspaceTrust);
        api.MapPost("/engineers/{engineerId:guid}/workspace-discovery/ssh-executor", handlers.ApproveConnectWorkspace);
        api.MapDelete("/engineers/{engineerId:guid}/workspace-discovery/ssh-executor", handlers.RevokeConnectWorkspace);
        api.MapPost("/engineers/{engineerId:guid}/workspace-discovery/ssh-begin", handlers.BeginConnectWorkspaceDiscovery);
        api.MapPost("/engineers/{engineerId:guid}/workspace-discovery/ssh-complete", handlers.CompleteConnectWorkspaceDiscovery);
        api.MapGet("/engineers/{engineerId:guid}/workspace-discovery/history", handlers.GetWorkspaceDiscoveryHistory);
        api.MapGet("/engineers/{engineerId:guid}/missions", handlers.GetMissions);
        api.MapGet("/missions/{missionId:guid}", handlers.GetMission);
        api.MapPut("/missions/{missionId:guid}", handlers.UpsertMission);
        api.MapGet("/engineers/{engineerId:guid}/timeline", handlers.GetTimeline);
        api.MapPost("/engineers/{engineerId:guid}/timeline", handlers.AppendTimeline);
        api.MapGet("/engineers/{engineerId:guid}/evidence/{collection}", handlers.GetEvidencePage);
        api.MapGet("/engineers/{engineerId:guid}/evidence/{collection}/{recordId:guid}", handlers.GetEvidenceChunk);
        api.MapGet("/engineers/{engineerId:guid}/journal", handlers.GetJournal);
        api.MapPost("/engineers/{engineerId:guid}/journal", handlers.AppendJournal);
        api.MapGet("/engineers/{engineerId:guid}/intelligence/working", handlers.GetWorkingFacts);
        api.MapGet("/engineers/{engineerId:guid}/intelligence", handlers.GetFacts);

        // OperationalEndpointHandlers serves the next routes the same way.
        var operationalHandlers = new OperationalEndpointHandlers(options);
        api.MapPost("/engineers/{engineerId:guid}/intelligence", operationalHandlers.AppendFact);
        api.MapGet("/engineers/{engineerId:guid}/memory", operationalHandlers.GetMemory);
        api.MapGet("/engineers/{engineerId:guid}/memory/history", operationalHandlers.GetMemoryHistory);
        api.MapPost("/engineers/{engineerId:guid}/memory", operationalHandlers.SaveMemorySnapshot);
        api.MapGet("/engineers/{engineerId:guid}/session-telemetry", operationalHandlers.GetSessionTelemetry);
        api.MapPost("/engineers/{engineerId:guid}/session-telemetry", operationalHandlers.AppendSessionTelemetry);
        api.MapGet("/engineers/{engineerId:guid}/working-session", operationalHandlers.GetWorkingSession);
        api.MapPut("/engineers/{engineerId:guid}/working-session", operationalHandlers.SaveWorkingSession);
        api.MapGet("/customer/projects", operationalHandlers.GetCustomerProjects);
        // Enrollment is mapped on app, not on the api group, so the Director policy does not apply
        // and anonymous callers reach it.
        app.MapPost("/api/v1/sparks/enroll", operationalHandlers.EnrollSpark).AllowAnonymous();
        // RunAsync returns only when the host shuts down; the local functions below are visible to
        // the mappings above.
        await app.RunAsync();

        // A Spark proves itself with its credential header, and a successful check also records a
        // heartbeat. The Spark, the attachment record and the file on disk must all exist for this
        // organization, otherwise 404.
        async Task<IResult> AttachmentContentAsync(Guid attachmentId, Guid sparkId, HttpContext context, ISparkRegistry sparks, AnvilAttachmentStore attachments, CancellationToken ct)
        {
            var credential = context.Request.Headers["X-Forge-Spark-Credential"].ToString();
            if (sparkId == Guid.Empty || string.IsNullOrWhiteSpace(credential) ||
                !await sparks.RecordHeartbeatAsync(sparkId, HashSecret(credential), DateTimeOffset.UtcNow, ct))
                return Results.Unauthorized();
            var spark = await sparks.GetSparkAsync(sparkId, ct);
            var record = await attachments.FindAsync(options.OrganizationId, attachmentId, ct);
            var path = attachments.ContentPath(options.OrganizationId, attachmentId);
            if (spark is null || spark.OrganizationId != options.OrganizationId || record is null || !File.Exists(path))
                return Results.NotFound();
            // The SHA-256 and the URL-escaped file name travel in headers; range processing lets
            // clients fetch parts of the file.
            context.Response.Headers["X-Forge-Attachment-Sha256"] = record.Sha256;
            context.Response.Headers["X-Forge-Attachment-FileName"] = Uri.EscapeDataString(record.FileName);
            return Results.File(path, record.ContentType, enableRangeProcessing: true);
        }
        IResult Info() =>
            Results.Ok(new { app = "TelraZo", version = typeof(Program).Assembly.GetName().Version?.ToString(), organization = options.OrganizationId,
                hammerTrust = true, userIdentities = false, clientCertificates = false });
        static string TrimUrl(string? value) => string.IsNullOrWhiteSpace(value) ? "" : value.Trim().TrimEnd('/');
        // An archived engineer, stored or requested, is refused with 409 before the identity
        // check, so archiving runs through another workflow. Otherwise the body replaces the
        // engineer whole and the stored profile is read back.
        static async Task<IResult> assignEngineer(Guid engineerId, Forge.EngineerRegistry.Abstractions.EngineerProfile engineer, Forge.EngineerRegistry.Abstractions.IEngineerRegistry registry, TelraZo.AnvilOptions options, CancellationToken ct) {
            var current = await registry.GetEngineerAsync(engineerId, ct);
            if (current?.OperationalState == Forge.EngineerRegistry.Abstractions.EngineerOperationalState.Archived
                || engineer.OperationalState == Forge.EngineerRegistry.Abstractions.EngineerOperationalState.Archived)
                return Results.Conflict(new { error = "USE_ENGINEER_ARCHIVE_WORKFLOW" });
            if (engineer.EngineerId != engineerId || engineer.OrganizationId != options.OrganizationId)
                return Results.BadRequest(new { error = "Engineer identity does not match this Anvil or route." });

            await registry.UpsertEngineerAsync(engineer, ct);
            return Results.Ok(await registry.GetEngineerAsync(engineerId, ct));
        }

        // Name is required; a given project or primary engineer must belong to this organization.
        static async Task<IResult> createModule(
            CreateModuleRequest request,
            IPlatformOperationsStore projects,
            Forge.EngineerRegistry.Abstractions.IEngineerRegistry engineers,
            IModuleStore modules,
            TelraZo.AnvilOptions options,
            CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(request.Name))
                return Results.BadRequest(new { error = "Module name is required." });

            if (request.ProjectId is { } projectId) {
                var project = await projects.GetProjectAsync(projectId, ct);
                if (project is null || project.OrganizationId != options.OrganizationId)
                    return Results.BadRequest(new { error = "Module project does not belong to this Anvil." });
            }
            if (request.PrimaryEngineerId is { } primaryEngineerId) {
                var engineer = await engineers.GetEngineerAsync(primaryEngineerId, ct);
                if (engineer is null || engineer.OrganizationId != options.OrganizationId)
                    return Results.BadRequest(new { error = "Primary engineer does not belong to this Anvil." });
            }

            var now = DateTimeOffset.UtcNow;
            // The route is trimmed of whitespace, then of slashes, so " /billing/ " becomes
            // "billing"; the module starts Draft and null lists become empty.
            var module = new EngineeringModule(
                Guid.NewGuid(),
                options.OrganizationId,
                request.ProjectId,
                request.Name.Trim(),
                request.Description.Trim(),
                request.Route.Trim().Trim('/'),
                ModuleLifecycleStatus.Draft,
                request.PrimaryEngineerId,
                request.RepositoryPaths ?? [],
                request.DevelopmentTargets ?? [],
                request.ProductionTargets ?? [],
                request.PermissionContracts ?? [],
                request.ApiContracts ?? [],
                request.DependencyModuleIds ?? [],
                request.ValidationContract ?? [],
                request.DeploymentContract ?? [],
                request.ProtectedRules ?? [],
                now,
                now);
            await modules.UpsertModuleAsync(module, ct);
            return Results.Created($"/api/v1/modules/{module.ModuleId:D}", module);
        }

        // Only the director who started the session may complete it, and only while it is Active;
        // the identity check comes first, so another caller gets 409 whatever the status.
        static async Task<IResult> completeSession(
            Guid sessionId,
            CompleteEngineeringSessionRequest request,
            IPlatformOperationsStore store,
            AnvilUserAccessStore users,
            TelraZo.AnvilOptions options,
            System.Security.Claims.ClaimsPrincipal user,
            CancellationToken ct) {
            var session = await store.GetSessionRecordAsync(sessionId, ct);
            var caller = CurrentActor(user);
            if (session is null || session.OrganizationId != options.OrganizationId) return Results.NotFound();
            if (session.EngineeringDirectorId != caller.ActorId)
                return Results.Conflict(new { error = "Only the Engineering Director who started this session may complete it." });
            if (session.Status != EngineeringSessionStatus.Active)
                return Results.Conflict(new { error = "Engineering session is already closed." });

            var endedAt = DateTimeOffset.UtcNow;
            // Negative minutes, token counts or cost are floored at zero; blank notes become null.
            var completed = session with {
                Status = EngineeringSessionStatus.Completed,
                EndedAt = endedAt,
                HumanMinutes = Math.Max(0, request.HumanMinutes),
                AiInputTokens = Math.Max(0, request.AiInputTokens),
                AiOutputTokens = Math.Max(0, request.AiOutputTokens),
                AiCost = Math.Max(0, request.AiCost),
                Notes = string.IsNullOrWhiteSpace(request.Notes) ? null : request.Notes.Trim()
            };
            // The session is saved before the billing record is appended.
            await store.UpsertSessionAsync(completed, ct);

            var project = completed.ProjectId is { } projectId
                ? await store.GetProjectAsync(projectId, ct)
                : null;
            // Without a project the billing model is InternalOnly; each rate defaults to 0 when
            // the director or project is missing.
            var model = project?.BillingModel ?? ProjectBillingModel.InternalOnly;
            var director = await users.FindUserAsync(completed.EngineeringDirectorId, ct);
            var humanRate = director?.HumanCostRate ?? 0m;
            var engineerRate = project?.HourlyRate ?? 0m;
            // Both costs take minutes over 60 times an hourly rate, rounded to cents away from
            // zero: 90 minutes at 60 gives 90.00, at 150 gives 225.00, and 7 minutes at 100 gives
            // 11.67.
            var humanCost = decimal.Round(completed.HumanMinutes / 60m * humanRate, 2, MidpointRounding.AwayFromZero);
            var engineerCost = decimal.Round(completed.HumanMinutes / 60m * engineerRate, 2, MidpointRounding.AwayFromZero);
            // Direct cost is the director's time plus AI cost. Only a billable session under
            // HumanAndAiAtInvoice bills engineer time plus AI cost; with 4.20 of AI cost the
            // example above bills 229.20 and records 94.20 as direct cost.
            var directCost = humanCost + completed.AiCost;
            var billable = completed.Billable && model == ProjectBillingModel.HumanAndAiAtInvoice ? engineerCost + completed.AiCost : 0m;
            // Currency is the project's, else the director's rate currency, else USD.
            var record = new Forge.Operations.Abstractions.BillingRecord(
                Guid.NewGuid(),
                options.OrganizationId,
                completed.SessionId,
                completed.EngineerId,
                completed.CustomerId,
                completed.ProjectId,
                model,
                completed.HumanMinutes,
                completed.AiInputTokens,
                completed.AiOutputTokens,
                completed.AiCost,
                humanCost,
                directCost,
                billable,
                project?.Currency ?? director?.RateCurrency ?? "USD",
                endedAt,
                humanRate,
                engineerRate,
                engineerCost);
            await store.AppendBillingAsync(record, ct);
            return Results.Ok(new CompleteEngineeringSessionResponse(completed, record));
        }

        // Null when the name-identifier claim is missing or not a GUID.
        static Guid? UserId(System.Security.Claims.ClaimsPrincipal user) {
            var value = System.Security.Claims.PrincipalExtensions.FindFirstValue(user, ClaimTypes.NameIdentifier);
            return Guid.TryParse(value, out var id) ? id : null;
        }

        // A missing id becomes Guid.Empty and a missing role an empty string.
        static (Guid ActorId, string Role) CurrentActor(System.Security.Claims.ClaimsPrincipal user) =>
            (
                UserId(user) ?? Guid.Empty,
                System.Security.Claims.PrincipalExtensions.FindFirstValue(
                    user,
                    System.Security.Claims.ClaimTypes.Role) ?? "");
    }
}
