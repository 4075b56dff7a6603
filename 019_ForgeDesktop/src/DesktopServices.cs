/*
 * Registers the desktop app's services and prepares stored data before the main window opens. Add
 * builds one instance of each SQLite-backed store over a single connection string and registers
 * that instance under its concrete type and each interface it serves, so all consumers share it.
 * The isAnvilAdministration flag picks the secret provider, the node, presence and workspace
 * providers, and the package folder name. PrepareAsync needs the built provider: outside Anvil
 * administration it migrates onboarding packages and ensures defaults, then readies every engineer
 * of every organization, and then seeds operations.
 */
using System.Diagnostics;
using Forge.AI.Abstractions;
using Forge.AI.Anthropic;
using Forge.AI.OpenAI;
using Forge.CustomerPortal.Abstractions;
using Forge.EngineerRegistry.Abstractions;
using Forge.EngineeringIntelligence.Abstractions;
using Forge.Memory.Abstractions;
using Forge.Messaging.Abstractions;
using Forge.NodeRegistry.Abstractions;
using Forge.NodeRegistry.Sqlite;
using Forge.Onboarding.Abstractions;
using Forge.Operations;
using Forge.Operations.Abstractions;
using Forge.Operations.Sqlite;
using Forge.OrganizationRegistry.Abstractions;
using Forge.Presence.Abstractions;
using Forge.Registries.Sqlite;
using Forge.Workspace.Abstractions;
using Microsoft.Extensions.DependencyInjection;

namespace Forge.Desktop;

/// <summary>
/// What App.OnStartup sets up outside its windows: the services, and the data made ready before
/// the main window opens.
/// </summary>
public static class DesktopServices
{
    /// <summary>
    /// The certificate thumbprint goes only to the secret vault, and owningOrganizationId goes only
    /// to the administration context.
    /// </summary>
    public static void Add(IServiceCollection services, string dataDirectory, string databasePath, bool isAnvilAdministration, Guid? owningOrganizationId, string anvilCertificateThumbprint)
    {
        // Cache=Shared lets the connections that each store opens per call share one SQLite cache,
        // and Foreign Keys=True turns on foreign key enforcement, which SQLite leaves off by
        // default.
        string connectionString = "Data Source=" + databasePath + ";Cache=Shared;Foreign Keys=True";
        // The stores are created here rather than resolved, so the same object can be registered
        // under several service types below. Registering each interface by its type would build
        // separate instances instead.
        SqlitePlatformRegistry platformRegistry = new(connectionString);
        HammerTrustStore hammerTrustStore = new(connectionString);
        AnvilUserAccessStore userAccessStore = new(connectionString);
        SqliteSentinelConfigurationStore sentinelConfigurationStore = new(connectionString);
        SqliteOperationsStore operationsStore = new(connectionString);
        SqliteNodeRegistry nodeRegistry = new(connectionString);

        services.AddSingleton(platformRegistry);
        services.AddSingleton(new AnvilAdministrationContext(isAnvilAdministration, owningOrganizationId));
        services.AddSingleton(hammerTrustStore);
        services.AddSingleton(userAccessStore);
        services.AddSingleton<ISentinelConfigurationStore>(sentinelConfigurationStore);
        // The platform registry alone backs the registry initializer and the organization,
        // configuration, engineer, checkout, rules, interview and discovery stores, so all of them
        // resolve to the one object created above.
        services.AddSingleton<IRegistryInitializer>(platformRegistry);
        services.AddSingleton<IOrganizationRegistry>(platformRegistry);
        services.AddSingleton<IOrganizationConfigurationProvider>(platformRegistry);
        services.AddSingleton<IEngineerRegistry>(platformRegistry);
        services.AddSingleton<IEngineerCheckoutStore>(platformRegistry);
        services.AddSingleton<IRulesOfEngagementStore>(platformRegistry);
        services.AddSingleton<IKnowledgeInterviewStore>(platformRegistry);
        services.AddSingleton<IWorkspaceDiscoveryStore>(platformRegistry);
        // In the same way, one operations store serves the operations initializer and the mission,
        // timeline, session, journal, intelligence, memory, telemetry, platform and workbook
        // interfaces.
        services.AddSingleton(operationsStore);
        services.AddSingleton<IOperationsInitializer>(operationsStore);
        services.AddSingleton<IMissionStore>(operationsStore);
        services.AddSingleton<IEngineerTimelineStore>(operationsStore);
        services.AddSingleton<IWorkingSessionStore>(operationsStore);
        services.AddSingleton<IEngineeringJournal>(operationsStore);
        services.AddSingleton<IOperationalIntelligenceStore>(operationsStore);
        services.AddSingleton<IOperationalMemoryStore>(operationsStore);
        services.AddSingleton<IReasoningSessionTelemetryStore>(operationsStore);
        services.AddSingleton<IPlatformOperationsStore>(operationsStore);
        services.AddSingleton<IProjectWorkbookStore>(operationsStore);
        services.AddSingleton<IWorkingMemoryBuilder, WorkingMemoryBuilder>();
        services.AddSingleton<IProjectMemoryBuilder, ProjectMemoryBuilder>();
        // One HttpClient with a two-minute timeout is shared by both AI providers.
        services.AddSingleton(new HttpClient { Timeout = TimeSpan.FromSeconds(120) });
        services.AddSingleton<WindowsCredentialSecretProvider>();
        services.AddSingleton(new CertificateSecretVault(dataDirectory, anvilCertificateThumbprint));
        // Anvil administration keeps secrets in the vault built from the data directory and
        // certificate thumbprint, and otherwise Windows credentials are used. Both are registered,
        // but the factory resolves only the one that is chosen.
        services.AddSingleton<ISecretProvider>(provider => isAnvilAdministration
            ? provider.GetRequiredService<CertificateSecretVault>()
            : provider.GetRequiredService<WindowsCredentialSecretProvider>());
        services.AddSingleton<IAIProvider>(provider =>
        {
            HttpClient http = provider.GetRequiredService<HttpClient>();
            ISecretProvider secrets = provider.GetRequiredService<ISecretProvider>();
            OpenAIProvider openAI = new(http, secrets);
            AnthropicProvider anthropic = new(http, secrets);
            // Keys match case-insensitively, and "Claude" is an alias that routes to the same
            // Anthropic provider instance as "Anthropic".
            return new AIProviderRouter(new Dictionary<string, IAIProvider>(StringComparer.OrdinalIgnoreCase)
            {
                ["OpenAI"] = openAI,
                ["Anthropic"] = anthropic,
                ["Claude"] = anthropic
            });
        });
        services.AddSingleton<IEngineerKernel, EngineerKernel>();
        services.AddSingleton<IEngineeringOperationsService, EngineeringOperationsService>();
        services.AddSingleton<IOperationalSeedService, OperationalSeedService>();
        // Anvil administration reads nodes, presence and workspaces from registry-backed and Anvil
        // providers, while the standalone app uses simulation providers.
        if (isAnvilAdministration)
        {
            services.AddSingleton<INodeProvider, RegistryNodeProvider>();
            services.AddSingleton<IPresenceProvider, AnvilPresenceProvider>();
            services.AddSingleton<IWorkspaceProvider, AnvilWorkspaceProvider>();
        }
        else
        {
            services.AddSingleton<INodeProvider, Forge.Simulation.MockNodeProvider>();
            services.AddSingleton<IPresenceProvider, Forge.Simulation.MockPresenceProvider>();
            services.AddSingleton<IWorkspaceProvider, Forge.Simulation.MockWorkspaceProvider>();
        }
        services.AddSingleton<IEngineeringIntelligenceProvider, OperationalEngineeringIntelligenceProvider>();
        services.AddSingleton<IProjectMemoryProvider, OperationalProjectMemoryProvider>();
        services.AddSingleton<IMessageBus, Forge.Simulation.InMemoryMessageBus>();
        services.AddSingleton<IWorkspaceDiscoveryProvider, Forge.Onboarding.MockWorkspaceDiscoveryProvider>();
        services.AddSingleton<IEngineerPackageService, Forge.Onboarding.EngineerPackageService>();
        services.AddSingleton<IEngineerOnboardingService, Forge.Onboarding.EngineerOnboardingService>();
        services.AddSingleton<IEngineerMigrationService, Forge.Onboarding.EngineerMigrationService>();
        services.AddSingleton<ICustomerPortalProvider, Forge.Simulation.DataDrivenCustomerPortalProvider>();
        // One node registry backs both INodeRegistry and ISparkRegistry, so node records and Spark
        // enrolment share one object.
        services.AddSingleton(nodeRegistry);
        services.AddSingleton<INodeRegistry>(nodeRegistry);
        services.AddSingleton<ISparkRegistry>(nodeRegistry);
        // Packages live under "Packages" for Anvil administration and under "Engineer Packages"
        // otherwise. PrepareAsync migrates into "Engineer Packages" for the standalone app, so the
        // two names must stay in step.
        services.AddSingleton(new ForgeRuntimePaths(
            Path.Combine(dataDirectory, isAnvilAdministration ? "Packages" : "Engineer Packages"),
            Path.Combine(dataDirectory, "Assets")));
        services.AddSingleton<IOrganizationAdministrationService, OrganizationAdministrationService>();
        services.AddSingleton<IAnvilBackupService, AnvilBackupService>();
        services.AddSingleton<AnvilInvitationEmailService>();
        services.AddSingleton<AnvilLicenseAdministrationService>();
    }

    public static async Task PrepareAsync(IServiceProvider services, bool isAnvilAdministration, string dataDirectory, string seedDirectory)
    {
        // Migration and defaults run only outside Anvil administration. They run before the loop,
        // which then reads whatever organizations and engineers they have stored.
        if (!isAnvilAdministration)
        {
            await services.GetRequiredService<IEngineerMigrationService>().EnsureMigratedAsync(
                Path.Combine(seedDirectory, "Onboarding"),
                Path.Combine(dataDirectory, "Engineer Packages"),
                CancellationToken.None);
            await services.GetRequiredService<IOrganizationAdministrationService>().EnsureDefaultsAsync(CancellationToken.None);
        }

        IEngineeringOperationsService operationsService = services.GetRequiredService<IEngineeringOperationsService>();
        IOrganizationRegistry organizationRegistry = services.GetRequiredService<IOrganizationRegistry>();
        IEngineerRegistry engineerRegistry = services.GetRequiredService<IEngineerRegistry>();
        // Each engineer of each organization is readied in turn, and with no organizations or
        // engineers the loop does nothing.
        foreach (Forge.Domain.Organization organization in await organizationRegistry.GetOrganizationsAsync(CancellationToken.None))
        {
            foreach (EngineerProfile engineer in await engineerRegistry.GetEngineersAsync(organization.Id, CancellationToken.None))
            {
                // Only an InvalidOperationException whose message ends with "Engineering is
                // blocked." is caught and logged as a warning, so such an engineer doesn't stop
                // startup. Any other failure propagates out of PrepareAsync.
                try
                {
                    await operationsService.EnsureEngineerReadyAsync(organization.Id, engineer.EngineerId, engineer.DisplayName, engineer.ProductOwnership, CancellationToken.None);
                }
                catch (InvalidOperationException exception) when (exception.Message.EndsWith("Engineering is blocked.", StringComparison.Ordinal))
                {
                    Trace.TraceWarning($"Engineer {engineer.EngineerId} requires mandatory knowledge review: {exception.Message}");
                }
            }
        }

        // Operations seeding runs last, after all engineers have been readied, and only outside
        // Anvil administration.
        if (!isAnvilAdministration)
        {
            await services.GetRequiredService<IOperationalSeedService>().EnsureSeededAsync(
                Path.Combine(seedDirectory, "Operations"),
                CancellationToken.None);
        }
    }
}
