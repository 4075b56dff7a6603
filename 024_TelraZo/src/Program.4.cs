/*
 * Configures and runs an HTTPS web host for a single organization, optionally as a Windows
 * service. It first binds the "Anvil" options and derives per-organization file paths. It writes
 * those paths back into configuration and binds the options again. It then registers SQLite- and
 * file-backed stores and services as singletons and sets up JWT bearer authentication with a
 * signing key loaded at startup. After the build it ensures an administrator exists, starts a
 * background migration, schedules certificate renewal, and maps the product endpoints under
 * "/products/{engineerId}". Each endpoint first resolves the engineer through GetEngineerAsync,
 * answers 404 when it is out of scope, and otherwise delegates mostly to SparkExecutionBroker,
 * mapping InvalidOperationException to 409.
 */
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
// This first bind is only needed for OrganizationId; if the "Anvil" section is absent, a default
// AnvilOptions is used instead.
var options = builder.Configuration.GetSection("Anvil").Get<AnvilOptions>() ?? new AnvilOptions();
// The "D" format gives the hyphenated 32-digit form, and lowercasing it keeps every path derived
// from the id identical, whatever casing the configuration used.
var organizationId = options.OrganizationId.ToString("D").ToLowerInvariant();
var paths = OrganizationAnvilPaths.ForOrganization(organizationId);
// These writes replace any configured values for the same keys, so the derived organization paths
// always win when the section is bound again below.
builder.Configuration["Anvil:OrganizationId"] = organizationId;
builder.Configuration["Anvil:HammerTrustDatabasePath"] = paths.HammerTrustDatabasePath;
builder.Configuration["Anvil:OperationsDatabasePath"] = paths.OperationsDatabasePath;
builder.Configuration["Anvil:EngineerRegistryDatabasePath"] = paths.EngineerRegistryDatabasePath;
builder.Configuration["Anvil:IdentityStorePath"] = paths.IdentityStorePath;
builder.Configuration["Anvil:UserAccessDatabasePath"] = paths.UserAccessDatabasePath;
// Get builds a new instance, so binding again is what makes the path values written above show up
// on the options object used from here on.
options = builder.Configuration.GetSection("Anvil").Get<AnvilOptions>() ?? new AnvilOptions();
// Kestrel listens on all interfaces at HttpsPort with HTTPS. The lambda reads the options variable
// when it runs, which is after the second bind above.
builder.Services.Configure<KestrelServerOptions>(server => server.ListenAnyIP(options.HttpsPort, listen => listen.UseHttps()));
builder.Host.UseWindowsService();
// This same instance is injected elsewhere and also captured by the endpoint lambdas, so
// OrganizationId and DirectorId checks all compare against one set of values.
builder.Services.AddSingleton(options);
// Logs go to the console and to a file under the organization's LogPath that rolls over daily.
builder.Host.UseSerilog((_, configuration) => configuration.Enrich.FromLogContext().MinimumLevel.Information().WriteTo.Console().WriteTo.File(paths.LogPath, rollingInterval: RollingInterval.Day));
builder.Services.AddHealthChecks();
// PkiPaths is computed from the same lowercase "D" form of the id as the paths above, so both path
// sets point at one organization.
builder.Services.AddSingleton(_ => PkiPaths.ForOrganization(options.OrganizationId.ToString("D").ToLowerInvariant()));
builder.Services.AddSingleton(sp => new CertificateAuthority(sp.GetRequiredService<PkiPaths>()));
builder.Services.AddSingleton(sp => new AnvilCertificateLifecycle(options, sp.GetRequiredService<PkiPaths>(), sp.GetRequiredService<CertificateAuthority>()));
// The replication store opens the database file named by the PKI paths, not one of the
// organization paths.
builder.Services.AddSingleton(sp => new AnvilReplicationStore(sp.GetRequiredService<PkiPaths>().DatabasePath));
builder.Services.AddSingleton(_ => new HammerTrustStore(options.HammerTrustDatabasePath));
builder.Services.AddSingleton<ISparkRegistry>(_ => new SqliteSparkRegistry(paths.SparkRegistryDatabasePath));
// The vendor registry is a JSON file kept in the PKI root directory.
builder.Services.AddSingleton(sp => new PlatformVendorRegistry(Path.Combine(sp.GetRequiredService<PkiPaths>().Root, "platform-vendor-registry.json")));
builder.Services.AddSingleton<IOrganizationRegistry>(_ => new Forge.OrganizationRegistry.Sqlite.SqliteOrganizationRegistry(paths.OrganizationRegistryDatabasePath));
builder.Services.AddSingleton<IEngineerRegistry>(_ => new SqliteEngineerRegistry(paths.EngineerRegistryDatabasePath));
builder.Services.AddSingleton<Forge.Onboarding.Abstractions.IOnboardingStore>(_ => new Forge.Onboarding.Sqlite.SqliteOnboardingStore(paths.OnboardingDatabasePath));
builder.Services.AddSingleton<Forge.CustomerPortal.Sqlite.SqliteCustomerBillingStore>(_ => new Forge.CustomerPortal.Sqlite.SqliteCustomerBillingStore(paths.CustomerPortalDatabasePath));
builder.Services.AddSingleton<Forge.Licensing.Abstractions.ILicenseRegistry>(_ => new Forge.Licensing.Sqlite.SqliteLicenseRegistry(paths.LicenseRegistryDatabasePath));
builder.Services.AddSingleton<AnvilCustomerPortalRegistrationStore>();
builder.Services.AddSingleton(_ => new AnvilOperationsStore(options.OperationsDatabasePath));
// This resolves the concrete AnvilOperationsStore singleton, so this interface and the chat
// message store below share one instance.
builder.Services.AddSingleton<IEngineeringOperationsStore>(sp => sp.GetRequiredService<AnvilOperationsStore>());
builder.Services.AddSingleton(_ => new AnvilAttachmentStore(paths.AttachmentRepositoryPath));
builder.Services.AddSingleton<IEngineeringChatMessageStore>(sp => sp.GetRequiredService<AnvilOperationsStore>());
// The migration uses the operations database path together with the operations store interface,
// which is the same singleton instance.
builder.Services.AddSingleton(sp => new AnvilCentralDataMigration(paths.OperationsDatabasePath, sp.GetRequiredService<IEngineeringOperationsStore>(), sp.GetRequiredService<ILoggerFactory>().CreateLogger<AnvilCentralDataMigration>()));
// The billing store opens the same operations database file as AnvilOperationsStore.
builder.Services.AddSingleton(sp => new AnvilBillingStore(paths.OperationsDatabasePath));
builder.Services.AddSingleton(sp => new AnvilIdentityStore(options));
builder.Services.AddSingleton(_ => new AnvilUserAccessStore(paths.UserAccessDatabasePath));
builder.Services.AddSingleton(sp => new SparkExecutionBroker(
    sp.GetRequiredService<ISparkRegistry>(),
    sp.GetRequiredService<ILoggerFactory>().CreateLogger<SparkExecutionBroker>()));
// The key is loaded before the host is built, so a failure here stops startup. The same key object
// is registered for injection and used below to validate tokens.
var signingKey = AnvilIssuerKey.Load(options, paths);
builder.Services.AddSingleton<SecurityKey>(signingKey);
builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer(jwt =>
{
    jwt.RequireHttpsMetadata = true;
    // A token is accepted only when its issuer, audience and signature match the configured values
    // and it is within its lifetime. The two-minute skew means a token that expires at 10:00 is
    // still accepted until 10:02.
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
builder.Services.AddSingleton(_ => new EngineerRepositoryRouter(paths.Root));
builder.Services.AddSingleton<OperatorBindingEditor>();
// Product attestations are kept in a JSON file at the organization root.
builder.Services.AddSingleton(sp => new ProductAttestationStore(Path.Combine(paths.Root, "product-attestations.json"),
    sp.GetRequiredService<ILoggerFactory>().CreateLogger<ProductAttestationStore>()));
// The update service is given the directory two levels above the application base. For example, a
// base of C:\app\bin\current\ resolves to C:\app.
builder.Services.AddSingleton(sp => new ProductUpdateService(
    Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..")),
    sp.GetRequiredService<ProductAttestationStore>(),
    sp.GetRequiredService<EngineerRepositoryRouter>()));
// Detailed hub errors stay off, so exception details are not sent to SignalR clients. Each client
// can run at most four hub invocations at once.
builder.Services.AddSignalR(hub =>
{
    hub.EnableDetailedErrors = false;
    hub.MaximumParallelInvocationsPerClient = 4;
});
builder.WebHost.ConfigureKestrel(server =>
{
    // These defaults apply to the UseHttps listener configured above. No client certificate is
    // requested, and only TLS 1.2 and TLS 1.3 are negotiated.
    server.ConfigureHttpsDefaults(https =>
    {
        https.ClientCertificateMode = ClientCertificateMode.NoCertificate;
        https.SslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13;
    });
});

var app = builder.Build();
// This runs synchronously after the build and before app.Run, so the administrator exists before
// any request is served. It builds its own PkiPaths for the same organization instead of taking
// the registered one.
new AnvilIdentityManager(app.Services.GetRequiredService<AnvilIdentityStore>(), options, PkiPaths.ForOrganization(organizationId),
    app.Services.GetRequiredService<ILoggerFactory>().CreateLogger<AnvilIdentityManager>()).EnsureAdministrator();
// The migration is started on the thread pool and not awaited, so requests can be served while it
// is still running.
Task.Run(() => app.Services.GetRequiredService<AnvilCentralDataMigration>().MigrateIfNeeded());
// Automatic renewal begins only once the host reports that it has started.
app.Lifetime.ApplicationStarted.Register(() => app.Services.GetRequiredService<AnvilCertificateLifecycle>().StartAutomaticRenewal());
// The product list comes from the broker. Refresh returns the binding configuration whose
// Operators list every product gets, and Load returns the per-product assignments, both computed
// for the same set of product ids.
app.MapGet("/products/{engineerId:guid}", async (Guid engineerId, SparkExecutionBroker broker, IEngineerRegistry engineers, OperatorBindingEditor operatorBindings, CancellationToken ct) =>
{
    var engineer = await GetEngineerAsync(engineerId, options, engineers, ct);
    if (engineer is null) return Results.NotFound();
    // A broker or binding failure signalled as InvalidOperationException becomes 409 with its
    // message, and a cancellation becomes 504.
    try
    {
        var products = await broker.ListProductsAsync(engineerId, ct);
        var configuration = operatorBindings.Refresh(engineer, products.Select(product => product.Id).ToArray());
        var assignments = operatorBindings.Load(engineer, products.Select(product => product.Id).ToArray()).Assignments;
        return Results.Ok(products.Select(product =>
        {
            // A product with no assignment leaves assignment null, so its OperatorIdentity and
            // OperatorAttestationKeyId come out null.
            assignments.TryGetValue(product.Id, out var assignment);
            // A with-expression builds a modified copy of each product, so the list the broker
            // returned is not changed.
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
    // The download starts from the revision stored on the engineer's reporter settings.
    try { return Results.Ok(await broker.InitialiseDownloadAsync(engineerId, organizationId, engineer.ReporterSettings.LastCheckedRevision, ct)); }
    catch (InvalidOperationException exception) { return Results.Conflict(new { message = exception.Message }); }
    catch (OperationCanceledException) { return Results.StatusCode(StatusCodes.Status504GatewayTimeout); }
}).RequireAuthorization();
app.MapGet("/products/{engineerId:guid}/conversation", async (Guid engineerId, ClaimsPrincipal principal, AnvilUserAccessStore users, IEngineerRegistry engineers, IEngineeringChatMessageStore messages, CancellationToken ct) =>
{
    var engineer = await GetEngineerAsync(engineerId, options, engineers, ct);
    if (engineer is null) return Results.NotFound();
    // A caller whose NameIdentifier claim is missing or not a GUID gets Guid.Empty as its id.
    var director = GetDirector(principal);
    // The configured director may always read the conversation; any other caller needs an access
    // grant for this engineer.
    if (director.Id != options.DirectorId && !await users.CanAccessEngineerAsync(director.Id, engineerId, ct))
        return Results.Forbid();
    // Stored messages are merged with entries from the engineer's legacy history whose ids are not
    // stored yet. Entries with an empty id are skipped, and every role other than Director is
    // mapped to Engineer.
    var actual = (await messages.ListAsync(engineerId, ct)).ToList();
    var have = new HashSet<Guid>(actual.Select(message => message.MessageId));
    actual.AddRange(engineer.Memory.History
        .Where(legacy => legacy.MessageId != Guid.Empty && !have.Contains(legacy.MessageId))
        .Select(legacy => new EngineeringChatMessageRecord(options.OrganizationId, engineerId, legacy.MessageId,
            legacy.Role == EngineeringChatRole.Director ? EngineeringChatRole.Director : EngineeringChatRole.Engineer,
            legacy.Text, legacy.Timestamp, legacy.KnowledgeUsed)));
    // Messages are sorted by creation time and the last 100 are returned, which are the newest
    // ones.
    return Results.Ok(actual.OrderBy(message => message.CreatedAt).TakeLast(100));
}).RequireAuthorization();
app.MapPost("/products/{engineerId:guid}/conversation", async (Guid engineerId, ConversationRequest request, ClaimsPrincipal principal, AnvilUserAccessStore users, SparkExecutionBroker broker, IEngineerRegistry engineers, IEngineeringChatMessageStore messages, CancellationToken ct) =>
{
    var engineer = await GetEngineerAsync(engineerId, options, engineers, ct);
    if (engineer is null) return Results.NotFound();
    var director = GetDirector(principal);
    if (director.Id != options.DirectorId && !await users.CanAccessEngineerAsync(director.Id, engineerId, ct))
        return Results.Forbid();
    // A null text becomes empty, and the trimmed length must be from 1 to 4000. For example, "   "
    // trims to length 0 and gets a 400.
    var text = request.Text?.Trim() ?? string.Empty;
    if (text.Length is < 1 or > 4000) return Results.BadRequest(new { message = "Conversation text is required and must be 4000 characters or fewer." });
    // The director's message is stored before the engineer is asked, so it is kept even if the
    // request below fails.
    var messageIndex = await messages.AppendAsync(options.OrganizationId, engineerId, request.MessageId,
        EngineeringChatRole.Director, text, request.CreatedAt, ct);
    // Only when AppendAsync returns 0 does the history entry reuse the request's MessageId; any
    // other value gives the history entry a fresh id.
    var historyMessageId = messageIndex == 0 ? request.MessageId : Guid.NewGuid();
    // The second delegate clears any pending dispatch queued for this MessageId. If the update
    // returns null, the previously loaded engineer is kept.
    engineer = await engineers.UpdateMemoryAsync(engineerId,
        history => history.WithAppendedMessage(new EngineeringChatMessage(EngineeringChatRole.Director, text, request.CreatedAt, historyMessageId: historyMessageId)),
        updated => updated.Memory.WithoutPendingDispatch(request.MessageId), ct) ?? engineer;
    try
    {
        var result = await broker.AskEngineerAsync(engineerId, text, ct);
        // The engineer's reply is stored under the request's MessageId, or under a new id when the
        // request's is empty.
        var engineerMessageId = request.MessageId == Guid.Empty ? Guid.NewGuid() : request.MessageId;
        var engineerIndex = await messages.AppendAsync(options.OrganizationId, engineerId, engineerMessageId,
            EngineeringChatRole.Engineer, result.Answer, DateTimeOffset.UtcNow, ct, result.KnowledgeUsed);
        // As with the director message, the history entry reuses the reply's id only when the
        // store returned index 0.
        engineer = await engineers.UpdateMemoryAsync(engineerId,
            history => history.WithAppendedMessage(new EngineeringChatMessage(EngineeringChatRole.Engineer, result.Answer,
                DateTimeOffset.UtcNow, result.KnowledgeUsed,
                engineerIndex == 0 ? engineerMessageId : Guid.NewGuid())),
            ct: ct) ?? engineer;
        // The response carries the broker's answer, the knowledge it used and the memory it
        // returned, not the updated engineer profile.
        return Results.Ok(new LocalConversationResult(result.Answer, result.KnowledgeUsed, result.Memory));
    }
    catch (InvalidOperationException exception)
    {
        // When the broker fails, the director message is queued for dispatch again, which reverses
        // the clearing step above, and the caller gets 409.
        engineer = await engineers.UpdateMemoryAsync(engineerId,
            history => history.QueueChatDispatch(request.MessageId),
            ct: ct) ?? engineer;
        return Results.Conflict(new { message = exception.Message });
    }
    catch (OperationCanceledException)
    {
        // A cancellation or timeout queues the message for dispatch in the same way and answers
        // 504.
        engineer = await engineers.UpdateMemoryAsync(engineerId,
            history => history.QueueChatDispatch(request.MessageId),
            ct: ct) ?? engineer;
        return Results.StatusCode(StatusCodes.Status504GatewayTimeout);
    }
}).RequireAuthorization();

app.MapPost("/products/{engineerId:guid}/sync", async (Guid engineerId, SyncProductRequest request, SparkExecutionBroker broker, IEngineerRegistry engineers, CancellationToken ct) =>
{
    var engineer = await GetEngineerAsync(engineerId, options, engineers, ct);
    if (engineer is null) return Results.NotFound();
    // The flag from the request controls whether the broker applies engineering preferences
    // automatically while synchronising.
    try { return Results.Ok(await broker.SynchroniseAsync(engineerId, organizationId, request.AutoApplyEngineeringPreferences, ct)); }
    catch (InvalidOperationException exception) { return Results.Conflict(new { message = exception.Message }); }
    catch (OperationCanceledException) { return Results.StatusCode(StatusCodes.Status504GatewayTimeout); }
}).RequireAuthorization();
// Only InvalidOperationException is mapped here, so a cancellation is not turned into 504 by this
// handler.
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
        // The bindings are refreshed against the product ids the broker currently reports.
        return Results.Ok(operatorBindings.Refresh(engineer, products.Select(product => product.Id).ToArray()));
    }
    catch (InvalidOperationException exception) { return Results.Conflict(new { message = exception.Message }); }
    catch (OperationCanceledException) { return Results.StatusCode(StatusCodes.Status504GatewayTimeout); }
}).RequireAuthorization();
// Saving requires the "DirectorMutation" policy. The save is checked against the current product
// ids.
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
// The steps run in order: save the attestation options, falling back to the ones already loaded;
// save the operator binding built from the request fields; then migrate attestations to the
// operator identity. If a later step fails, the earlier saves stay in place.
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
    // When the principal has no name, "Anvil Director" is recorded as the actor.
    try { return Results.Ok(await broker.ApplyUpdateAsync(engineerId, request.ProductId, request.ProductName, organizationId, user.Identity?.Name ?? "Anvil Director", ct)); }
    catch (InvalidOperationException exception) { return Results.Conflict(new { message = exception.Message }); }
    catch (OperationCanceledException) { return Results.StatusCode(StatusCodes.Status504GatewayTimeout); }
}).RequireAuthorization("DirectorMutation");
app.MapPost("/products/{engineerId:guid}/restore-update", async (Guid engineerId, RestoreProductUpdateRequest request, ClaimsPrincipal user, SparkExecutionBroker broker, IEngineerRegistry engineers, CancellationToken ct) =>
{
    var engineer = await GetEngineerAsync(engineerId, options, engineers, ct);
    if (engineer is null) return Results.NotFound();
    // If BackupId is null, reading Value throws InvalidOperationException, which the catch below
    // turns into 409.
    try { return Results.Ok(await broker.RestoreUpdateAsync(engineerId, request.ProductId, request.ProductName, organizationId, request.BackupId!.Value, user.Identity?.Name ?? "Anvil Director", ct)); }
    catch (InvalidOperationException exception) { return Results.Conflict(new { message = exception.Message }); }
    catch (OperationCanceledException) { return Results.StatusCode(StatusCodes.Status504GatewayTimeout); }
}).RequireAuthorization("DirectorMutation");



// Run blocks until the host shuts down. The functions after it are local functions of the
// top-level program.
app.Run();

// Returns the engineer only when both its organization and its director match the configured ones.
// Otherwise it returns null, so engineers outside this scope look absent and the endpoints answer
// 404.
static async Task<EngineerProfile?> GetEngineerAsync(Guid engineerId, AnvilOptions options, IEngineerRegistry engineers, CancellationToken ct)
{
    var engineer = await engineers.GetEngineerAsync(engineerId, ct);
    // For a missing engineer the null-conditional gives a null organization id, which never equals
    // a Guid, so the result is null.
    return engineer?.Identity.OrganizationId == options.OrganizationId && engineer.Identity.DirectorId == options.DirectorId ? engineer : null;
}
static (Guid Id, string Name) GetDirector(ClaimsPrincipal user)
{
    var id = Guid.TryParse(user.FindFirstValue(ClaimTypes.NameIdentifier), out var value) ? value : Guid.Empty;
    // Falls back to Guid.Empty for the id and to "Authenticated Director" for the name when the
    // principal lacks them.
    return (id, user.Identity?.Name ?? "Authenticated Director");
}
// Produces the SHA-256 of the UTF-8 bytes as a 64-character uppercase hexadecimal string.
static string HashSecret(string secret) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(secret)));
// The id is the first 16 bytes of the SHA-256 of "spark:" followed by the invitation id, so the
// same invitation always maps to the same Guid.
Guid DeterministicSparkId(Guid invitationId) => new(SHA256.HashData(Encoding.UTF8.GetBytes("spark:" + invitationId)).Take(16).ToArray());

public partial class Program
{
}
