/*
 * Starts TelraZo in one of two modes, chosen from the command-line arguments: it either runs an
 * onboarding command in a bare generic host and returns its exit code, or it runs the web server.
 * For the server it registers the SQLite registries and stores, with many interfaces forwarded to
 * one shared registry or operations-store singleton, then builds the middleware pipeline. Before
 * any request is served, it walks the configured constituents and their operating systems to
 * record Git settings, check that reference agents match an active mission, prune references,
 * initialize operations, start pending missions, and restore review, proposal and docket state.
 * Any failed check throws, which stops startup. Only after that loop does it validate the NuGet
 * organization, map health checks and the /api/v1 group, and run.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using TelraZo;
using Forge.Domain;
using Forge.EngineerRegistry.Abstractions;
using Forge.Licensing.Contracts;
using Forge.Messaging.Abstractions;
using Forge.NodeRegistry.Abstractions;
using Forge.NodeRegistry.Sqlite;
using Forge.Operations.Abstractions;
using Forge.Operations.Sqlite;
using Forge.OrganizationRegistry.Abstractions;
using Forge.Onboarding;
using Forge.Registries.Sqlite;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Diagnostics.HealthChecks;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.IdentityModel.Tokens;
using Microsoft.AspNetCore.Http.Json;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.SignalR;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.Primitives;
using Serilog;

// Options are read from the environment before the mode is chosen, so the onboarding command and
// the web server use the same database path and organization id.
var options = AnvilOptions.FromEnvironment();

// When the arguments form an onboarding command, no web host is built at all; the process ends
// with the command's exit code.
if (IsOnboardingCommand(args))
{
    // The only configuration source is this in-memory collection, which puts Production under the
    // host environment key; no JSON files or environment-variable providers are added to this
    // host.
    var configuration = new ConfigurationBuilder()
        .AddInMemoryCollection(new Dictionary<string, string?>
        {
            [HostDefaults.EnvironmentKey] = Environments.Production
        })
        .Build();
    // Logging providers are cleared, so the onboarding host itself writes no log output; its
    // services come from the same database path and organization id as the server.
    var host = new HostBuilder()
        .ConfigureAppConfiguration(builder => builder.AddConfiguration(configuration))
        .ConfigureLogging(builder => builder.ClearProviders())
        .ConfigureServices(services => services.AddForgeOnboarding(options.DatabasePath, options.OrganizationId))
        .Build();

    // A scope is created so that scoped onboarding services can be resolved; it is disposed when
    // the top-level code returns on this path.
    using var scope = host.Services.CreateScope();
    // "telrazo" is put in front of the arguments so the command parser sees a program name first;
    // for example, arguments [a, b] become ["telrazo", a, b].
    var exitCode = await ForgeDeploymentCommand.RunAsync(args.Prepend("telrazo").ToArray(),
        scope.ServiceProvider, CancellationToken.None);
    return exitCode;
}

var applicationOptions = new WebApplicationOptions { Args = args };
// On Windows the content root is set to the executable's folder, because a Windows service
// otherwise starts with the system directory as its working directory and relative content would
// be looked up there.
if (OperatingSystem.IsWindows()) applicationOptions.ContentRootPath = AppContext.BaseDirectory;
var builder = WebApplication.CreateBuilder(applicationOptions);
// The certificate may be null; in that case the listener below is configured without HTTPS and
// serves plain HTTP on the same port.
var certificate = AnvilHttpsCertificate.Load(options.CertificateFingerprint);
// The service name is set for running under the Windows service manager; the call has no effect
// when the process is started as a normal console process.
builder.Services.AddWindowsService(options => options.ServiceName = "TelraZo");
// Logs go to the console and to daily rolling files under DataDirectory/logs, with the date
// inserted before the extension and at most 30 files kept; the options used here are the outer
// environment options, not the lambda parameters.
builder.Host.UseSerilog((context, logger) => logger.MinimumLevel.Information()
    .Enrich.FromLogContext().WriteTo.Console()
    .WriteTo.File(Path.Combine(options.DataDirectory, "logs", "telrazo-.log"),
        rollingInterval: RollingInterval.Day, retainedFileCountLimit: 30));
// Kestrel gets a single explicit listener, and the Server response header is turned off.
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.AddServerHeader = false;
    // The environment variable takes priority over the Anvil:BindAddress setting. Blank or missing
    // text binds to IPAddress.Any, meaning all IPv4 interfaces. Text that is not an IP address
    // makes IPAddress.Parse throw a FormatException when Kestrel applies these options.
    var bindAddressText = Environment.GetEnvironmentVariable("TELRAZO_BIND_ADDRESS") ?? builder.Configuration["Anvil:BindAddress"];
    var bindAddress = string.IsNullOrWhiteSpace(bindAddressText)
        ? System.Net.IPAddress.Any
        : System.Net.IPAddress.Parse(bindAddressText);
    kestrel.Listen(bindAddress, options.HttpsPort,
        listen => { if (certificate != null) listen.UseHttps(certificate); });
});
// Onboarding services are registered in the web host only when a database path is set.
if (!string.IsNullOrWhiteSpace(options.DatabasePath))
    builder.Services.AddForgeOnboarding();
// The SQLite registry gets the database path and the valid hammer ids; its jwt callback does
// nothing, and organization seeding is turned off.
builder.Services.AddForgeRegistry(cfg => cfg.UseSqliteRegistry(options.DatabasePath,
    validHammerIds: options.ValidHammerIds, jwt: (issuer, signingKey) => { }, seedOrganization: false));
// Each of these factories hands back the one SqlitePlatformRegistry singleton under a different
// interface, so every consumer of these interfaces shares one registry instance and its state.
builder.Services.AddSingleton(sp => sp.GetRequiredService<SqlitePlatformRegistry>() as IRegistryInitializer);
builder.Services.AddSingleton(sp => sp.GetRequiredService<SqlitePlatformRegistry>() as IOrganizationRegistry);
builder.Services.AddSingleton(sp => sp.GetRequiredService<SqlitePlatformRegistry>() as IOrganizationConfigurationProvider);
builder.Services.AddSingleton(sp => sp.GetRequiredService<SqlitePlatformRegistry>() as IEngineerRegistry);
builder.Services.AddSingleton(sp => sp.GetRequiredService<SqlitePlatformRegistry>() as IEngineerCheckoutStore);
builder.Services.AddSingleton(sp => sp.GetRequiredService<SqlitePlatformRegistry>() as IRulesOfEngagementStore);
builder.Services.AddSingleton(sp => sp.GetRequiredService<SqlitePlatformRegistry>() as IKnowledgeInterviewStore);
// The discovery store is registered as a concrete singleton and then forwarded under its
// interface, so both lookups return the same object.
builder.Services.AddSingleton<AnvilWorkspaceDiscoveryStore>();
builder.Services.AddSingleton(sp => sp.GetRequiredService<AnvilWorkspaceDiscoveryStore>() as IWorkspaceDiscoveryStore);
// The operations interfaces below all forward to the single SqliteOperationsStore instance in the
// same way.
builder.Services.AddSingleton(sp => sp.GetRequiredService<SqliteOperationsStore>() as IOperationsInitializer);
builder.Services.AddSingleton(sp => sp.GetRequiredService<SqliteOperationsStore>() as IMissionStore);
builder.Services.AddSingleton(sp => sp.GetRequiredService<SqliteOperationsStore>() as IEngineerTimelineStore);
builder.Services.AddSingleton(sp => sp.GetRequiredService<SqliteOperationsStore>() as IWorkingSessionStore);
builder.Services.AddSingleton(sp => sp.GetRequiredService<SqliteOperationsStore>() as IEngineeringJournal);
builder.Services.AddSingleton(sp => sp.GetRequiredService<SqliteOperationsStore>() as IOperationalIntelligenceStore);
builder.Services.AddSingleton(sp => sp.GetRequiredService<SqliteOperationsStore>() as IOperationalMemoryStore);
builder.Services.AddSingleton(sp => sp.GetRequiredService<SqliteOperationsStore>() as IReasoningSessionTelemetryStore);
builder.Services.AddSingleton(sp => sp.GetRequiredService<SqliteOperationsStore>() as IPlatformOperationsStore);
builder.Services.AddSingleton(sp => sp.GetRequiredService<SqliteOperationsStore>() as IProjectWorkbookStore);
builder.Services.AddSingleton(sp => sp.GetRequiredService<SqliteOperationsStore>() as IModuleStore);
// Node and spark lookups share one SqliteNodeRegistry instance.
builder.Services.AddSingleton(sp => sp.GetRequiredService<SqliteNodeRegistry>() as INodeRegistry);
builder.Services.AddSingleton(sp => sp.GetRequiredService<SqliteNodeRegistry>() as ISparkRegistry);
// The services below are singletons: each is created on first resolution and then shared across
// all requests and the startup loop.
builder.Services.AddSingleton<INotificationService, AnvilNotificationService>();
builder.Services.AddSingleton<NotificationLog>();
builder.Services.AddSingleton<SparkReportStore>();
builder.Services.AddSingleton<ConversationStore>();
builder.Services.AddSingleton<TelraZo.ForgeplanRepository>();
builder.Services.AddSingleton<TelraZo.GitRepositoryService>();
builder.Services.AddSingleton<OperationsForgePolicyGate>();
builder.Services.AddSingleton<OperationsIntelligenceService>();
builder.Services.AddSingleton<ForgeplanWorkflowService>();
builder.Services.AddSingleton<NuGetPackageValidationService>();
builder.Services.AddSingleton<NuGetPackageInstallationService>();
builder.Services.AddSingleton<DotnetBuildService>();
builder.Services.AddSingleton<OperationsReasoningAuditService>();
builder.Services.AddSingleton<PowerShellRuntimeService>();
builder.Services.AddSingleton<NuGetPackageScaffoldingService>();
builder.Services.AddSingleton<WorkspaceOperationsService>();
builder.Services.AddSingleton<OrganizationBootstrapService>();
builder.Services.AddSingleton<EngagementDocumentService>();
builder.Services.AddSingleton<ProjectContinuityService>();
builder.Services.AddSingleton<ReleaseReadinessService>();
builder.Services.AddSingleton<ProjectInitializationService>();
builder.Services.AddSingleton<RegisteredModuleRestorationService>();
builder.Services.AddSingleton<AcceptanceValidationService>();
builder.Services.AddSingleton<ModuleRemovalService>();
builder.Services.AddSingleton<ModuleUpdateService>();
builder.Services.AddSingleton<ModuleBranchService>();
builder.Services.AddSingleton<ModuleRegistrationService>();
builder.Services.AddSingleton<ModuleMergeService>();
builder.Services.AddSingleton<ReleaseFinalizationService>();
builder.Services.AddSingleton<ModuleCreationService>();
// The operations-layer PowerShell runtime interface resolves to the concrete
// PowerShellRuntimeService, so both names refer to one instance.
builder.Services.AddSingleton<Forge.Operations.Abstractions.IPowerShellRuntime>(sp => sp.GetRequiredService<PowerShellRuntimeService>());
builder.Services.AddSingleton<DotNetSdkReadinessProbe>();
builder.Services.AddSingleton<CopilotReadinessProbe>();
builder.Services.AddSingleton<GitReadinessProbe>();
builder.Services.AddSingleton<HammerConversationAssistant>();
builder.Services.AddSingleton<HammerReplyStreamCoordinator>();
builder.Services.AddSingleton<OperationsEvidenceRedactor>();
builder.Services.AddSingleton<AnvilLicenseManager>();

// If no issuer is configured, the organization name is used as the issuer.
var issuer = builder.Configuration["Authentication:Issuer"] ?? options.OrganizationName;
// The signing key is taken from configuration first, then from the TELRAZO_SIGNING_KEY variable,
// and last from jwt-secret.txt in the data directory, which is read or created there.
var hammerKey = builder.Configuration["Authentication:SigningKey"] ?? Environment.GetEnvironmentVariable("TELRAZO_SIGNING_KEY") ?? AnvilConfiguration.ReadOrCreateSigningSecret(Path.Combine(options.DataDirectory, "jwt-secret.txt"));
// The symmetric key is built from the UTF-8 bytes of the key text.
var signingKey = new SymmetricSecurityKey(System.Text.Encoding.UTF8.GetBytes(hammerKey));
// Messages received by SparkHub are capped at 128 * 1024 = 131072 bytes.
builder.Services.AddSignalR().AddHubOptions<SparkHub>(hub => hub.MaximumReceiveMessageSize = 128 * 1024);
// Enums are serialized as camelCase strings; the true argument lets incoming JSON still use
// integer enum values.
builder.Services.ConfigureHttpJsonOptions(json => json.SerializerOptions.Converters.Add(
    new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, true)));
// The "authentication" policy gives each remote IP a fixed one-minute window of 5 permits with no
// queue, so a sixth request within the window is rejected at once. Connections with no remote
// address all share the "unknown" partition. Only endpoints that name this policy are limited.
builder.Services.AddRateLimiter(rateLimiting => rateLimiting.AddPolicy("authentication", context =>
    RateLimitPartition.GetFixedWindowLimiter(context.Connection.RemoteIpAddress?.ToString() ?? "unknown", _ =>
        new FixedWindowRateLimiterOptions { PermitLimit = 5, Window = TimeSpan.FromMinutes(1), QueueLimit = 0, AutoReplenishment = true })));

// The registry is resolved from the root provider; both the startup loop and the lookup callback
// below use this one instance.
var app = builder.Build();
var registry = app.Services.GetRequiredService<SqlitePlatformRegistry>();
// Middleware runs in registration order: the exception middleware comes first so it wraps
// everything after it, authentication comes before authorization, and rate limiting comes after
// both.
app.UseMiddleware<AnvilExceptionMiddleware>();
app.UseMiddleware<ForgeLanguageDocumentValidationMiddleware>();
app.UseAuthentication();
app.UseAuthorization();
app.UseRateLimiter();


// The callback maps a key and a username to a value. Keys are matched against property names
// through nameof, and unknown keys give null. The MaterialPath key does not return a path; it
// returns a function that turns a system name into Data/Artifacts/<material file name> under that
// user's data path for the system.
app.UsePadlock(options.DataDirectory, options.ApiThreadCount, key => username =>
    key switch
    {
        nameof(AnvilOptions.DataDirectory) => options.DataDirectory,
        nameof(AnvilOptions.ApiThreadCount) => options.ApiThreadCount,
        nameof(ForgeLanguageAdministrator.MaterialPath) => (Func<string, string>)(system =>
             Path.Combine(registry.PathsFor(system, username).Data, "Artifacts",
                 registry.Constituent(system).ForgeLanguageMaterialFileName)),
        nameof(AnvilOptions.Version) => options.Version,
        nameof(AnvilOptions.SourceRevision) => options.SourceRevision,
        _ => null
    });

// SparkHub connections are served at /hubs/spark.
app.MapHub<SparkHub>("/hubs/spark");

// For each configured operating system, the repository is its RepositoryUrl. Without one, it falls
// back to the constituent's project directory, but only if that directory has a .gitmodules file;
// systems with neither are skipped. The branch defaults to main. The last argument is true when
// the repository and the project directory are equal once backslashes are normalized and case is
// ignored, so "C:\Src\App" and "c:/src/app" count as equal.
foreach (var constituent in builder.Configuration.GetSection("Forge:Constituents").GetChildren())
    foreach (var system in constituent.GetSection("OperatingSystems").GetChildren())
    {
        var project = constituent["ProjectDirectory"];
        var repository = system["RepositoryUrl"] ?? (!string.IsNullOrWhiteSpace(project) &&
            File.Exists(Path.Combine(project, ".gitmodules")) ? project : null);
        if (string.IsNullOrWhiteSpace(repository)) continue;
        var branch = system["Branch"] ?? "main";
        await registry.UpdateSystemGitSettingsAsync(constituent.Key, system.Key, repository, branch,
            repository.Replace('\\', '/').Equals(project?.Replace('\\', '/'), StringComparison.OrdinalIgnoreCase));
    }

// The policy gate is resolved here from the root provider, so its singleton is created before the
// recovery loop runs.
var operationsForgePolicy = app.Services.GetRequiredService<OperationsForgePolicyGate>();
// These predicates encode the mission-state rules used during recovery; this one is true for any
// state except Promoted or Archived.
Func<EngineerMission, bool> blocksOperationsForgeActivation = mission =>
    mission.State is not (MissionState.Promoted or MissionState.Archived);
Func<EngineerMission, bool> usesLegacyModelWorkspace = mission =>
    mission.State == MissionState.Promoted;
Func<EngineerMission, bool> isAcceptanceRecoveryCandidate = mission =>
    mission.State is MissionState.Build or MissionState.Review;
Func<EngineerMission, string> acceptancePackageTitle = mission =>
    mission.Title;
Func<EngineerMission, string> releasePackageTitle = mission =>
    mission.Title;
// The null-conditional makes a null mission return false, which matters below where the active
// mission may be null.
Func<EngineerMission, bool> blocksModuleMutation = mission =>
    mission?.State is MissionState.Requested or MissionState.Configuration;
// These selectors key reference checkouts by mission title.
Func<EngineerMission, string> reviewReferenceCheckout = mission =>
    mission.Title;
Func<EngineerMission, string> reviewReferceBaseDirectory = mission =>
    mission.Title;
Func<EngineerMission, bool> blocksModuleProposalReset = mission =>
    mission.State == MissionState.Proposal;
Func<EngineerMission, string> proposalReferenceCheckout = mission =>
    mission.Title;

// This second pass walks the constituents and systems as stored in the registry, not as
// configured, and restores each system's runtime state in order.
foreach (var constituent in registry.Constituents)
    foreach (var system in registry.OperatingSystems(constituent.ConstituentKey))
    {
        // Each system's operations database lives at <resolved
        // repository>/Data/Databases/operations.db; this path is set before any operations store
        // is used in this iteration.
        registry.ConfigureOperationsDatabasePath(constituent.ConstituentKey, system.SystemKey,
            Path.Combine(AnvilConfiguration.ResolveConfiguredPath(system.RepositoryDirectory),
                "Data", "Databases", "operations.db"));
        // An agent counts as a possible reference when its serial number is above zero and it has
        // review, software-engineer or forge aptitude.
        var mayReference = registry.AgentsFor(constituent.ConstituentKey, system.SystemKey)
            .Any(agent => agent.SerialNumber > 0
                && (OperationsReferenceAgentRules.CanReview(agent.Aptitude)
                    || OperationsReferenceAgentRules.CanSoftwareEngineer(agent.Aptitude)
                    || OperationsReferenceAgentRules.CanForgeEngineer(agent.Aptitude)));
        // An agent with serial number zero that is not retired blocks startup whenever a possible
        // reference agent also exists.
        var invalidLocal = registry.AgentsFor(constituent.ConstituentKey, system.SystemKey)
            .Any(agent => agent.SerialNumber == 0 && agent.Status != Forge.Domain.AgentStatus.Retired);
        if (mayReference && invalidLocal)
            throw new InvalidOperationException(
                $"{constituent.DisplayName} | {system.DisplayName} contains an active reference agent. Run migration tools and reload the registry before opening TelraZo.");
        if (mayReference)
        {
            // Records whether the review reference checkout can be used; it is computed from the
            // title selector, not from a specific mission.
            var installedReviewReference = OperationsReviewReferenceResolver.CanUseCheckout(
                reviewReferenceCheckout, constituent.Name, system.Name, registry.PathsFor(system));
            // When there is an active mission that is not in Requested or Configuration, and no
            // review reference checkout can be used, an acceptance checkout is ensured for the
            // mission's title, sourced through the registry's latest-source callback for the
            // branch.
            if (registry.GetOperationsStore(constituent.ConstituentKey, system.SystemKey).Active is not null &&
                    !blocksModuleMutation(registry.GetOperationsStore(constituent.ConstituentKey,
                        system.SystemKey).Active) && !installedReviewReference)
                AnvilReferenceCheckoutService.EnsureAcceptanceCheckout(
                    registry.GetOperationsStore(constituent.ConstituentKey, system.SystemKey)
                        .Active!.Title, constituent.Name, system.Name,
                    branch => registry.ReferenceLatestSourceForAcceptance(constituent.ConstituentKey,
                        system.SystemKey, branch));
            var missionStore = registry.GetOperationsStore(constituent.ConstituentKey, system.SystemKey);
            // The result is kept only when the review reference agent's active mission is in
            // Review; otherwise it is null. ReviewReferenceId must have a value, or .Value throws
            // InvalidOperationException.
            var activeReviewForReference = (missionStore.GetActiveForAgentAsync(
                OperationsReferenceAgentRules.ReviewReferenceId!.Value, CancellationToken.None)
                .GetAwaiter().GetResult() is { State: MissionState.Review } reviewMission)
                ? reviewMission : null;
            if (activeReviewForReference is not null)
            {
                // A review-state mission owned by the review reference must have a usable
                // checkout; otherwise startup stops.
                var referenceCheckout = reviewReferenceCheckout(activeReviewForReference);
                if (!OperationsReviewReferenceResolver.CanUseCheckout(referenceCheckout,
                        constituent.Name, system.Name, registry.PathsFor(system)))
                    throw new InvalidOperationException(
                        $"{constituent.DisplayName} | {system.DisplayName} restored a review-layer reference agent while reviewing '{activeReviewForReference.Title}', but that mission has no installed Forge reference checkout. Restore or inspect the reference registration before continuing.");
            }
            // Same check for the proposal reference: a Proposal-state mission needs a cloned
            // Proposal-layer repository, or startup stops.
            var activeProposalForReference = (missionStore.GetActiveForAgentAsync(
                OperationsReferenceAgentRules.ProposalReferenceId!.Value, CancellationToken.None)
                .GetAwaiter().GetResult() is { State: MissionState.Proposal } proposalMission)
                ? proposalMission : null;
            if (activeProposalForReference is not null &&
                    !OperationsReferenceCheckoutResolver.CanUseCheckout(proposalReferenceCheckout,
                        constituent.Name, system.Name,
                        registry.PathsFor(system).RepositoryDirectory, RepositoryLayer.Proposal))
                throw new InvalidOperationException(
                    $"{constituent.DisplayName} | {system.DisplayName} restored proposal-layer reference agents while proposing '{activeProposalForReference.Title}', but that mission has no cloned Proposal reference repository. Restore or inspect the Proposal reference agent lifecycle before continuing.");
            // Selects the non-retired agents whose serial number equals one of the four reference
            // ids; an id without a value matches no agent.
            var activeReferenceAgents = registry.AgentsFor(constituent.ConstituentKey, system.SystemKey)
                .Where(agent => agent.SerialNumber == OperationsReferenceAgentRules.ReviewReferenceId ||
                    agent.SerialNumber == OperationsReferenceAgentRules.SoftwareEngineerReferenceId ||
                    agent.SerialNumber == OperationsReferenceAgentRules.ForgeReferenceId ||
                    agent.SerialNumber == OperationsReferenceAgentRules.ProposalReferenceId)
                .Where(agent => agent.Status != Forge.Domain.AgentStatus.Retired);
            foreach (var reference in activeReferenceAgents)
            {
                // Reference agents must be owned by a mission in the matching state: the review
                // reference needs Review, the proposal reference needs Proposal, and the other two
                // need Build. For example, a forge reference whose active mission is in Review is
                // not owned, and startup throws.
                var owner = missionStore.GetActiveForAgentAsync(reference.SerialNumber, CancellationToken.None)
                    .GetAwaiter().GetResult();
                var owned = reference.SerialNumber == OperationsReferenceAgentRules.ReviewReferenceId
                    ? owner is { State: MissionState.Review }
                    : reference.SerialNumber == OperationsReferenceAgentRules.ProposalReferenceId
                        ? owner is { State: MissionState.Proposal }
                        : owner is { State: MissionState.Build };
                if (!owned)
                    throw new InvalidOperationException(
                        $"{constituent.DisplayName} | {system.DisplayName} restored active reference agent #{reference.SerialNumber} with no active mission; reference agents are transient. Inspect its working session and retire the stale reference before continuing.");
                // For the proposal reference, owned being true means owner is not null, so owner!
                // is valid in the message.
                if (reference.SerialNumber == OperationsReferenceAgentRules.ProposalReferenceId &&
                        !OperationsReferenceCheckoutResolver.CanUseCheckout(proposalReferenceCheckout,
                            constituent.Name, system.Name,
                            registry.PathsFor(system).RepositoryDirectory, RepositoryLayer.Proposal))
                    throw new InvalidOperationException(
                        $"{constituent.DisplayName} | {system.DisplayName} restored Proposal reference agent '{reference.Name}' while proposing '{owner!.Title}', but that mission has no cloned Proposal reference repository. Restore or inspect the Proposal reference agent lifecycle before continuing.");
            }
        }
        // Removes submodule transport locks recorded under Projects/Registry.db in the system's
        // database directory.
        AnvilReferenceCheckoutService.PruneModuleSubmoduleTransportLocks(
            Path.Combine(system.DatabaseDirectory, "Projects", "Registry.db"));
        // When there is no active mission, or it is not in Requested or Configuration, references
        // are pruned in full. Otherwise only repositories not tied to the active title are pruned;
        // Active! is non-null there because blocksModuleMutation returned true.
        if (!blocksModuleMutation(registry.GetOperationsStore(constituent.ConstituentKey,
                system.SystemKey).Active))
            ReferenceRetentionService.Prune(system.DatabaseDirectory);
        else
            ReferenceRetentionService.PruneActiveRepositories(system.DatabaseDirectory,
                registry.GetOperationsStore(constituent.ConstituentKey, system.SystemKey).Active!.Title);
        // Operations are initialized from the repository layout. For a system named Alpha, the
        // solution is Data/Operations/AlphaOperations.sln, and artifacts go under
        // Data/Artifacts/SOR, MRA and OperatingSystemApplication.
        await registry.InitializeOperationsAsync(constituent.ConstituentKey, system.SystemKey,
            Path.Combine(system.RepositoryDirectory, "Data", "Operations", $"{system.Name}Operations.sln"),
            Path.Combine(system.RepositoryDirectory, "Data", "Artifacts", "SOR"),
            Path.Combine(system.RepositoryDirectory, "Data", "Artifacts", "MRA"),
            Path.Combine(system.RepositoryDirectory, "Data", "Artifacts", "OperatingSystemApplication"),
            Path.Combine(AnvilConfiguration.ResolveConfiguredPath(system.RepositoryDirectory),
                "Data", "Databases", "operations.db"));
        // The scope supplies IMissionService and is disposed at the end of this system's
        // iteration.
        using var missionScope = app.Services.CreateScope();
        // Keeps starting the system tech expert's active mission while it is in Requested,
        // Proposal or Configuration, re-reading it after each start. The title is compared after
        // skipping MissionType.Length + 5 characters; for a type of length 3, the comparison
        // begins at index 8. The title must be at least that long, or the range throws. A matching
        // remediation title ends the loop without starting that mission.
        while (await registry.GetOperationsStore(constituent.ConstituentKey, system.SystemKey)
            .GetActiveForAgentAsync(ModuleDevelopmentIdentity.SystemTechExpertAgentNumber,
                CancellationToken.None) is { State: MissionState.Requested or MissionState.Proposal or MissionState.Configuration } missionToStart &&
            missionToStart.Title[(missionToStart.MissionType.Length + 5)..] !=
            $"Expert technical remediation - {system.Name}")
        {
            await missionScope.ServiceProvider.GetRequiredService<IMissionService>()
                .StartAsync(missionToStart.Id, CancellationToken.None);
        }
        // Refreshes the active action session, recorded under the "telrazo" actor, before the
        // ProjectLead checks below.
        await registry.GetOperationsStore(constituent.ConstituentKey, system.SystemKey)
            .RefreshActiveActionSessionAsync("telrazo", CancellationToken.None);
        RebuildApplicationAccessRequests(registry.GetOperationsStore(
                constituent.ConstituentKey, system.SystemKey));
        // This store reference is disposed when the current iteration ends.
        using var store = registry.GetOperationsStore(constituent.ConstituentKey, system.SystemKey);
        var mission = await store.GetActiveForAgentAsync(
            ModuleDevelopmentIdentity.ProjectLeadAgentNumber, CancellationToken.None);
        var sessions = await store.ListSessionsForMissionAsync(
            ModuleDevelopmentIdentity.ProjectLeadAgentNumber, CancellationToken.None);
        // Only the first working session in the Active state is repaired or paused below.
        var session = sessions.FirstOrDefault(candidate => candidate.State == WorkingSessionState.Active);
        // Repairs apply only when ProjectLead's mission is in Build and has an active session.
        if (mission?.State == MissionState.Build && session != null)
        {
            // Finds an ended session whose title contains "repair", ignoring case; its presence
            // selects the manifest repair branch.
            var repairTitle = sessions.FirstOrDefault(candidate => candidate.State == WorkingSessionState.Ended &&
                candidate.Title.Contains("repair", StringComparison.OrdinalIgnoreCase))?.Title;
            // Picks the most recent ended session titled "Saved:<text>" with no space after the
            // colon, ordered by EndedAt or else StartedAt. For example, "Saved:x" matches, while
            // "Saved: x" and "Saved" do not.
            var latestSaved = sessions
                .Where(candidate => candidate.State == WorkingSessionState.Ended &&
                    candidate.Title.Split(':', 2) is ["Saved", { } hasSavedTitle] && !hasSavedTitle.StartsWith(' '))
                .OrderByDescending(candidate => candidate.EndedAt ?? candidate.StartedAt)
                .FirstOrDefault();
            if (repairTitle != null)
            {
                // The manifest is read before it is written; the write's result tells whether the
                // content changed, and that decides which logic record is stored.
                await store.ReadFileAsync(session.Id, SystemTechExpertToolArtifactRepair.AppendRelativePath,
                    CancellationToken.None);
                var changed = await store.WriteFileAsync(session.Id,
                    SystemTechExpertToolArtifactRepair.AppendRelativePath,
                    SystemTechExpertToolArtifactRepair.ExposeStateTool, CancellationToken.None);
                await store.RecordLogicAsync(session.Id, "Repaired ProjectLead state tool exposure",
                    changed
                        ? "Restored the missing system_tech_expert state tool and appended its implementation to the ToolAdministrator manifest."
                        : "Verified the persisted ToolAdministrator manifest already contained the system_tech_expert state tool implementation. The team restart rebuilds its runtime registrations.",
                    SystemTechExpertToolArtifactRepair.AppendRelativePath,
                    "Recovery is bounded to the ToolAdministrator executor artifact; workspace boundaries remain unchanged.");
                await store.AddNoteAsync(session.Id, WorkingSessionNoteCategory.Observation,
                    "The ProjectLead successor session could not attach Tech's shared state tool and became stale. Intelligence restored the durable artifact capability and must restart only this mission architecture.");
                // After pausing, the session is re-read so later steps see its new state; if the
                // lookup returns null, the earlier object is kept.
                await store.PauseAsync(session.Id);
                session = await store.GetSessionAsync(session.Id, CancellationToken.None) ?? session;
            }
            else if (session.Title.EndsWith("Artifact build review", StringComparison.Ordinal) &&
                     latestSaved?.Title.EndsWith("Artifact review: repair request", StringComparison.Ordinal) == true)
            {
                // This branch runs when the active session is an artifact build review and the
                // latest saved session was a repair request. It records a Mistake note and a
                // Correction note, then pauses the session.
                var repairRequest = latestSaved.Responsibility.Trim();
                await store.AddNoteAsync(session.Id, WorkingSessionNoteCategory.Mistake,
                    $"Build review repeated а request that forbids it until a Planner/SystemArchitect disposition exists: {repairRequest}");
                await store.AddNoteAsync(session.Id, WorkingSessionNoteCategory.Correction,
                    "ProjectLead must return such a contradictory review to SystemArchitect; only a new AcceptanceSpecialist request, graph change, or architecture failure may route to Planner. Submit qa_recommendation:repair only against that current request and record progress after build or PowerShell verification.");
                await store.PauseAsync(session.Id);
                session = await store.GetSessionAsync(session.Id, CancellationToken.None) ?? session;
            }
        }

        // When ProjectLead's mission is in Build, its architecture checkout is ensured using the
        // mission title.
        if (mission != null || session != null)
        {
            if (mission?.State == MissionState.Build)
            {
                await ProjectInitializationService.EnsureArchitectureCheckout(store, mission.Title,
                    constituent.Name, system.Name, registry.PathsFor(system));
            }
        }
        // The dockets are copied to a list first, so changes made to the store inside the loop
        // don't affect the enumeration.
        foreach (var docket in (await store.ListReleaseDocketsAwaitingReviewAsync()).ToList())
        {
            // The pending file path comes from the pathway step's relative path under its base
            // directory; without one, it defaults to
            // Workflow/Branches/<branch>/EngineeringDockets/<title>.md.
            var pathway = await store.GetArtifactPathwayStepAsync(docket.Id, "docket", docket.Version);
            var pendingPath = pathway?.RelativePath is { Length: > 0 } declaredPath
                ? Path.Combine(pathway.BaseDirectory, declaredPath)
                : Path.Combine(system.DatabaseDirectory, "Workflow", "Branches", docket.BranchKey,
                    "EngineeringDockets", $"{docket.Title}.md");
            try
            {
                // A missing pending file throws FileNotFoundException, which the filter below does
                // not catch because File.Exists is false; an I/O failure on an existing file is
                // turned into a restart-blocking error.
                var pendingText = await File.ReadAllTextAsync(pendingPath);
                var storedText = await store.GetEngineeringDocketDocumentAsync(docket.Id);
                string? existingStorePath = null;
                // When nothing is stored but a pathway exists, the lineage database is restored
                // and rebuilt, and the docket is read again. Otherwise the existing store path for
                // the pathway's base directory is recorded for the confirmation below.
                if (storedText is null && pathway is not null && await store.RestoreDatabaseForArtifactPathwayWithoutLineageAsync(
                    pathway.LineageId, pathway.Path, pathway.BaseDirectory) is { } restoredPath)
                {
                    await store.RebuildForArtifactPathwayLineageAsync(pathway.LineageId, restoredPath,
                        pathway.BaseDirectory);
                    storedText = await store.GetEngineeringDocketDocumentAsync(docket.Id);
                }
                else
                {
                    existingStorePath = pathway is null ? null : registry.DatabaseFilePath(pathway.BaseDirectory);
                }
                // Three outcomes: nothing stored means the step is confirmed as filesystem-only,
                // stored text that differs stops startup, and identical text confirms the step.
                if (storedText is null)
                {
                    await store.ConfirmFilesystemOnlyArtifactPathwayStepAsync(docket.Id,
                        "docket", docket.Version, "telrazo", existingStorePath, pendingPath);
                }
                else if (storedText != pendingText)
                {
                    throw new InvalidOperationException(
                        $"{constituent.DisplayName} | {system.DisplayName} release docket '{docket.Title}' ({docket.Version}) exists in Workflow/Pending, but its stored docket document differs. Resolve the pending changes before restart.");
                }
                else
                {
                    await store.ConfirmArtifactPathwayStepAsync(docket.Id, "docket", docket.Version,
                        "telrazo");
                }
            }
            catch (IOException) when (File.Exists(pendingPath))
            {
                throw new InvalidOperationException(
                    $"{constituent.DisplayName} | {system.DisplayName} release docket '{docket.Title}' ({docket.Version}) could not be verified while it is inside Workflow/Pending. Restore or inspect the docket before restart.");
            }
        }
        if (mission?.State == MissionState.Review && usesLegacyModelWorkspace(mission))
        {
            var reviewingTeam = await store.GetTeamAsync(MissionTeamRoles.Maintainer, CancellationToken.None);
            if (reviewingTeam?.WorkspacePath is { Length: > 0 } reviewingWorkspace)
            {
                var boundary = ProjectInitializationService.ReadWorkspaceBoundary(store.Database.OperationsPath) ??
                    new ProjectInitializationService.WorkbenchBoundary(constituent.Name, system.Name, null);
                Maintainer(registry.PathsFor(system), system.Name,
                    Path.Combine(AnvilConfiguration.ResolveConfiguredPath(system.RepositoryDirectory),
                        "Data", "Databases", "operations.db"), boundary).StartInitialize(
                    AnvilConfiguration.ResolveConfiguredPath(reviewingWorkspace));
            }
        }
        // A Review mission whose System team has a workspace and a usable review checkout is
        // re-initialized. Otherwise, if the team's actor is a reference actor, the missing
        // workspace is reconciled instead.
        if (mission?.State == MissionState.Review)
        {
            var reviewingTeam = await store.GetTeamAsync(MissionTeamRoles.System, CancellationToken.None);
            if (reviewingTeam?.WorkspacePath is { Length: > 0 } reviewingWorkspace &&
                OperationsReviewReferenceResolver.CanUseCheckout(reviewReferenceCheckout,
                    constituent.Name, system.Name, registry.PathsFor(system)))

            {
                var boundary = ProjectInitializationService.ReadWorkspaceBoundary(store.Database.OperationsPath) ??
                    new ProjectInitializationService.WorkbenchBoundary(constituent.Name, system.Name, null);
                // Without an active session there are no committable artifacts, and the content
                // falls back to the workspace's own content.
                var reviewArtifacts = session is null ? [] : await store.ListCommittableAsync(session.Id);
                // When the review artifact is present, the content is the docket text followed by
                // each other Release/ artifact except Release/docket.md, each with its additional
                // evidence joined by blank lines.
                var content = reviewArtifacts.FirstOrDefault(artifact =>
                    artifact.RelativePath == SystemReviewArtifactRepair.ReviewRelativePath) is { } review
                    ? "Release docket and acceptance evidence:\n\n" +
                      $"Docket: {review.RelativePath}\n\n{review.Content}\n\nAcceptance evidence artifacts:\n\n" +
                      string.Concat(reviewArtifacts.Where(artifact =>
                          artifact.RelativePath != SystemReviewArtifactRepair.ReviewRelativePath &&
                          artifact.RelativePath != "Release/docket.md" &&
                          artifact.RelativePath.StartsWith("Release/", StringComparison.Ordinal))
                          .Select(artifact => $"Path: {artifact.RelativePath}\n\n{artifact.Content}\n\n" +
                              "Additional evidence:\n\n" +
                              string.Join("\n\n", ProjectInitializationService.ReadAdditionalArtifacts(reviewingWorkspace,
                                  artifact.RelativePath))))
                    : ProjectInitializationService.ReadContent(reviewingWorkspace);
                // The final flag is true only for missions of type "onboard-module"; the source
                // path points into the review workspace's reference checkout.
                SystemReview(registry.PathsFor(system), system.Name, boundary, mission.Id,
                    mission.Title, mission.MissionType == "onboard-module")
                    .StartInitialize(content, AnvilReferenceCheckoutService
                        .SourcePathForReviewWorkspace(constituent.Name, system.Name,
                            AnvilConfiguration.ResolveConfiguredPath(reviewingWorkspace)));
            }
            else if (OperationsReferenceAgentRules.UsesReferenceActor(reviewingTeam?.ActorSerialNumber))
            {
                // Any active reviewer session is paused before the missing workspace is
                // reconciled.
                var referenceSession = await store.GetActiveSessionForMissionAsync(
                    ModuleDevelopmentIdentity.SystemReviewerAgentNumber, CancellationToken.None);
                if (referenceSession is not null)
                    await store.PauseAsync(referenceSession.Id);
                await SystemReview(registry.PathsFor(system), system.Name,
                    ProjectInitializationService.ReadWorkspaceBoundary(store.Database.OperationsPath) ??
                    new ProjectInitializationService.WorkbenchBoundary(constituent.Name, system.Name, null),
                    mission.Id, mission.Title, mission.MissionType == "onboard-module")
                    .ReconcileMissingWorkspaceAsync(CancellationToken.None);
            }
        }
        // A Proposal mission whose Maintainer team has a workspace and a cloned Proposal
        // repository gets its maintainer workspace initialized from that path.
        if (mission?.State == MissionState.Proposal)
        {
            var proposingTeam = await store.GetTeamAsync(MissionTeamRoles.Maintainer, CancellationToken.None);
            if (proposingTeam?.WorkspacePath is { Length: > 0 } proposingWorkspace &&
                OperationsReferenceCheckoutResolver.CanUseCheckout(proposalReferenceCheckout,
                    constituent.Name, system.Name,
                    registry.PathsFor(system).RepositoryDirectory, RepositoryLayer.Proposal))
            {
                var boundary = ProjectInitializationService.ReadWorkspaceBoundary(store.Database.OperationsPath) ??
                    new ProjectInitializationService.WorkbenchBoundary(constituent.Name, system.Name, null);
                Maintainer(registry.PathsFor(system), system.Name,
                    Path.Combine(AnvilConfiguration.ResolveConfiguredPath(system.RepositoryDirectory),
                        "Data", "Databases", "operations.db"), boundary).StartInitialize(
                    AnvilConfiguration.ResolveConfiguredPath(proposingWorkspace));
            }
        }
        // This check is separate from the one above, so the same Proposal mission can also pause
        // its proposal expert session and reconcile when the Maintainer actor is a reference
        // actor.
        if (mission?.State == MissionState.Proposal &&
            OperationsReferenceAgentRules.UsesReferenceActor(
                (await store.GetTeamAsync(MissionTeamRoles.Maintainer, CancellationToken.None))?.ActorSerialNumber))
        {
            var referenceSession = await store.GetActiveSessionForMissionAsync(
                ModuleDevelopmentIdentity.ProposalExpertAgentNumber, CancellationToken.None);
            if (referenceSession is not null)
                await store.PauseAsync(referenceSession.Id);
            await Maintainer(registry.PathsFor(system), system.Name,
                Path.Combine(AnvilConfiguration.ResolveConfiguredPath(system.RepositoryDirectory),
                    "Data", "Databases", "operations.db"),
                ProjectInitializationService.ReadWorkspaceBoundary(store.Database.OperationsPath) ??
                    new ProjectInitializationService.WorkbenchBoundary(constituent.Name, system.Name, null))
                .ReconcileMissingWorkspaceAsync(CancellationToken.None);
        }
    }
// The NuGet organization is validated after every system has been restored and before any endpoint
// is mapped or served.
await app.ValidateNuGetOrganizationAsync();

// HTTPS redirection is added only when a certificate was loaded and an https URL is listed in
// app.Urls; it is registered after the earlier middleware, so it runs after them.
if (certificate is not null && app.Urls.Any(url => url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
    app.UseHttpsRedirection();
// Degraded health still returns 200 like Healthy; only Unhealthy returns 503.
app.MapHealthChecks("/health", new HealthCheckOptions
{
    ResultStatusCodes = { [HealthStatus.Healthy] = StatusCodes.Status200OK, [HealthStatus.Degraded] = StatusCodes.Status200OK, [HealthStatus.Unhealthy] = StatusCodes.Status503ServiceUnavailable }
});

// All versioned API endpoints are mapped under the /api/v1 route group.
AnvilApiV1.Map(app.MapGroup("/api/v1"));
// Run blocks until the host shuts down; the web path returns no exit code of its own.
app.Run();
