/*
 * A hosted service that, when the host starts, prepares storage and provisions the organization's
 * built-in records. StartAsync initializes the registries and stores one after another, upserts
 * the organization, and revokes all device trust and Spark enrollments if a marker file exists in
 * the data directory. It then ensures the director account, and finally the Sentinel engineer with
 * its configuration, profile, rules of engagement and knowledge interview. Sentinel's id is
 * derived from the organization id, so every start finds the same records again. StopAsync does
 * nothing.
 */
using System.Data.Common;
using Forge.EngineerRegistry.Abstractions;
using Forge.Domain;
using Forge.OrganizationRegistry.Abstractions;
using Forge.NodeRegistry.Abstractions;
using Forge.NodeRegistry.Sqlite;
using Forge.Operations.Abstractions;
using Forge.Registries.Sqlite;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace TelraZo;

public sealed class AnvilStorageInitializer : IHostedService
{
    private IRegistryInitializer registryInitializer;
    private IOperationsInitializer operationsInitializer;
    private IOrganizationRegistry organizationRegistry;
    private IEngineerRegistry engineerRegistry;
    private IRulesOfEngagementStore rulesOfEngagement;
    private IKnowledgeInterviewStore knowledgeInterviews;
    private ISentinelConfigurationStore sentinelStore;
    private INodeRegistry nodeRegistry;
    /// <summary>
    /// Held as the concrete SQLite type alongside nodeRegistry because RevokeAllSparksAsync is
    /// called on this class.
    /// </summary>
    private SqliteNodeRegistry sparkRegistry;
    private AnvilIdentityStore identityStore;
    private AnvilArtifactManifestStore artifactManifestStore;
    private HammerTrustStore hammerTrustStore;
    private AnvilUserAccessStore userAccessStore;
    private AnvilOptions options;

    /// <summary>
    /// Only stores the references; all storage work happens in StartAsync.
    /// </summary>
    public AnvilStorageInitializer(
        IRegistryInitializer registryInitializer,
        IOperationsInitializer operationsInitializer,
        IOrganizationRegistry organizationRegistry,
        IEngineerRegistry engineerRegistry,
        IRulesOfEngagementStore rulesOfEngagement,
        IKnowledgeInterviewStore knowledgeInterviews,
        ISentinelConfigurationStore sentinelStore,
        INodeRegistry nodeRegistry,
        SqliteNodeRegistry sparkRegistry,
        AnvilIdentityStore identityStore,
        AnvilArtifactManifestStore artifactManifestStore,
        HammerTrustStore hammerTrustStore,
        AnvilUserAccessStore userAccessStore,
        AnvilOptions options)
    {
        this.registryInitializer = registryInitializer;
        this.operationsInitializer = operationsInitializer;
        this.organizationRegistry = organizationRegistry;
        this.engineerRegistry = engineerRegistry;
        this.rulesOfEngagement = rulesOfEngagement;
        this.knowledgeInterviews = knowledgeInterviews;
        this.sentinelStore = sentinelStore;
        this.nodeRegistry = nodeRegistry;
        this.sparkRegistry = sparkRegistry;
        this.identityStore = identityStore;
        this.artifactManifestStore = artifactManifestStore;
        this.hammerTrustStore = hammerTrustStore;
        this.userAccessStore = userAccessStore;
        this.options = options;
    }

    /// <summary>
    /// Steps run strictly one after another, and initialization comes before any reads or writes.
    /// An exception in any step propagates to the host and skips every later step.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        await registryInitializer.InitializeAsync(cancellationToken).ConfigureAwait(false);
        await operationsInitializer.InitializeAsync(cancellationToken).ConfigureAwait(false);
        await nodeRegistry.InitializeAsync(cancellationToken).ConfigureAwait(false);
        // The short name comes from CreateShortName, so for example a company named "Acme Widgets
        // Inc" gets "AW".
        await organizationRegistry.UpsertOrganizationAsync(new Organization(options.OrganizationId, options.CompanyName, CreateShortName(options.CompanyName), "#55D6BE"), cancellationToken).ConfigureAwait(false);
        await identityStore.InitializeAsync(cancellationToken).ConfigureAwait(false);
        await hammerTrustStore.InitializeAsync(cancellationToken).ConfigureAwait(false);
        await userAccessStore.InitializeAsync(cancellationToken).ConfigureAwait(false);
        await artifactManifestStore.InitializeAsync(cancellationToken).ConfigureAwait(false);
        await sentinelStore.InitializeAsync(cancellationToken).ConfigureAwait(false);
        // The marker is a plain file whose presence alone triggers the revocation; its contents
        // are never read.
        string replacementMarker = Path.Combine(options.DataDirectory, "restore-revoke-device-trust.marker");
        if (File.Exists(replacementMarker))
        {
            // Hammer trust is revoked first, then every Spark of the organization, stamped with
            // the current UTC time.
            await hammerTrustStore.RevokeAllAsync(options.OrganizationId, cancellationToken).ConfigureAwait(false);
            await sparkRegistry.RevokeAllSparksAsync(options.OrganizationId, DateTimeOffset.UtcNow, cancellationToken).ConfigureAwait(false);
            // The marker is deleted only after both revocations succeed. If one throws, the file
            // stays and the revocation runs again on the next start.
            File.Delete(replacementMarker);
        }
        // Runs on every start with the configured director id, name, username and password hash,
        // the flag set to true and the current time.
        await identityStore.EnsureDirectorAsync(new AnvilDirectorAccount(options.DirectorId, options.OrganizationId, options.DirectorName, options.AdminUsername, options.AdminPasswordHash, true, DateTimeOffset.UtcNow), cancellationToken).ConfigureAwait(false);
        // Runs last, after the sentinel store, the registries and the other stores have been
        // initialized above.
        await EnsureSentinelAsync(cancellationToken).ConfigureAwait(false);
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// Existing configuration, profile, rules and interview are kept. Only missing records are
    /// created, except that the configuration is always saved and the profile is always upserted.
    /// </summary>
    private async Task EnsureSentinelAsync(CancellationToken cancellationToken)
    {
        Guid sentinelId = StableSentinelId(options.OrganizationId);
        SentinelConfiguration? configuration = await sentinelStore.GetAsync(options.OrganizationId, cancellationToken).ConfigureAwait(false);
        // A default is built only when no configuration exists for the organization. It starts in
        // Disabled mode, and its three policies get fresh random ids.
        configuration ??= new SentinelConfiguration(
            options.OrganizationId,
            sentinelId,
            SentinelOperatingMode.Disabled,
            new[]
            {
                new SentinelMonitoringPolicy(Guid.NewGuid(), "Spark heartbeat", null, "All enrolled Sparks", "SparkHeartbeat", 5, "Healthy", string.Empty, true),
                new SentinelMonitoringPolicy(Guid.NewGuid(), "TLS certificate expiry", null, "Approved HTTPS endpoints", "TlsCertificate", 360, "Valid with at least 30 days remaining", string.Empty, false),
                new SentinelMonitoringPolicy(Guid.NewGuid(), "RDS certificate bindings", null, "Approved Remote Desktop servers", "RdsCertificateBindings", 360, "Frontend and backend bindings match", string.Empty, false)
            },
            [options.AdminUsername],
            true,
            DateTimeOffset.UtcNow,
            "TelraZo provisioning");
        // Saved even when the loaded configuration is unchanged.
        await sentinelStore.SaveAsync(configuration, cancellationToken).ConfigureAwait(false);

        // Autonomous maps to Active and Observation to Paused. Disabled and any other mode map to
        // Disabled.
        EngineerOperationalState sentinelState = configuration.Mode switch
        {
            SentinelOperatingMode.Autonomous => EngineerOperationalState.Active,
            SentinelOperatingMode.Observation => EngineerOperationalState.Paused,
            _ => EngineerOperationalState.Disabled
        };
        EngineerProfile? existing = await engineerRegistry.GetEngineerAsync(sentinelId, cancellationToken).ConfigureAwait(false);
        // A new profile is created with version 1 and the mapped state. An existing profile keeps
        // every field except OperationalState and IsBuiltIn, which are overwritten, so a stored
        // state follows the configuration mode on each start.
        EngineerProfile sentinel = existing switch
        {
            null => new EngineerProfile(
                    sentinelId,
                    options.OrganizationId,
                    "sentinel",
                    "Sentinel",
                    "SN",
                    "Infrastructure Reliability",
                    "Senior Infrastructure Reliability Engineer",
                    "Infrastructure Reliability",
                    "Infrastructure Operations",
                    Array.Empty<string>(),
                    new NodeAssignment(Guid.Empty, "Unassigned", string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, null, "pwsh"),
                    ["Windows Server diagnostics", "Linux diagnostics", "IIS", "NGINX", "Remote Desktop Services", "Active Directory", "DNS", "TLS and certificates", "SQL Server", "PostgreSQL", "Docker", "Networking", "Configuration drift", "Root cause analysis"],
                    new EngineerPreferences(
                        "#55D6BE",
                        null,
                        "infrastructure-reliability",
                        new Dictionary<string, string>
                        {
                            ["forge.builtIn"] = "sentinel",
                            ["monitoring.default"] = "read-only",
                            ["repair.authority"] = "explicit-direction-required"
                        }),
                    1,
                    sentinelState,
                    true),
            _ => existing with { OperationalState = sentinelState, IsBuiltIn = true }
        };
        await engineerRegistry.UpsertEngineerAsync(sentinel, cancellationToken).ConfigureAwait(false);

        // The rules are appended only when Sentinel has no current revision, so revisions already
        // stored are not replaced on restart.
        RulesOfEngagementRevision? rules = await rulesOfEngagement.GetCurrentAsync(sentinelId, cancellationToken).ConfigureAwait(false);
        if (rules is null)
        {
            await rulesOfEngagement.AppendAsync(
                sentinelId,
                "markdown",
                "# Sentinel Rules of Engagement\n\nSentinel is evidence-driven and read-only by default. He may inspect approved infrastructure through enrolled Sparks, but never exposes secrets or crosses organization boundaries. He continues from symptoms to the initiating root cause, clearly separating verified facts from hypotheses. Production repair requires an explicit direction from an authorized Engineering Director, uses the minimum corrective change, and records rollback and verification evidence. Disabled means no probes, reasoning, alerts, or AI cost; permanent incident knowledge is preserved.",
                "TelraZo provisioning",
                cancellationToken).ConfigureAwait(false);
        }

        // As with the rules, the initial interview, numbered 1 and holding three accepted answers,
        // is appended only when none exists.
        KnowledgeInterview? interview = await knowledgeInterviews.GetCurrentAsync(sentinelId, cancellationToken).ConfigureAwait(false);
        if (interview is null)
        {
            await knowledgeInterviews.AppendAsync(
                new KnowledgeInterview(
                    Guid.NewGuid(),
                    sentinelId,
                    1,
                    new[]
                    {
                        new KnowledgeAnswer("sentinel-purpose", "Identity", "What does Sentinel own?", "Infrastructure reliability, operational diagnostics, configuration drift, incident root cause, recovery verification, and reusable diagnostic playbooks.", 1, KnowledgeDisposition.Accepted, null, true),
                        new KnowledgeAnswer("sentinel-workflow", "Operations", "How does Sentinel investigate?", "Collect environment, logs, configuration, dependencies and expected state; build and eliminate hypotheses; identify the initiating failure; recommend the minimum correction; verify recovery; preserve incident knowledge.", 1, KnowledgeDisposition.Accepted, null, true),
                        new KnowledgeAnswer("sentinel-production-rule", "Safety", "What is Sentinel's production rule?", "Read-only by default. Repair only under explicit authorized direction, with a declared change, expected result, rollback and verification.", 1, KnowledgeDisposition.Accepted, null, true)
                    },
                    DateTimeOffset.UtcNow,
                    "TelraZo provisioning"),
                cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Deterministic: the same organization id always yields the same Guid. The input is the text
    /// "Forge Sentinel", a NUL character, and the id in hyphenated "D" format, UTF-8 encoded and
    /// hashed with SHA-256. Only the first 16 of the 32 hash bytes are used.
    /// </summary>
    public static Guid StableSentinelId(Guid organizationId)
    {
        byte[] hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes($"Forge Sentinel\0{organizationId:D}"));
        // Keeps the low four bits of byte 6 and sets the high four bits to 5. For example, 0xA3
        // becomes 0x53.
        hash[6] = (byte)((hash[6] & 0x0f) | 0x50);
        // Keeps the low six bits of byte 8 and sets the top two bits to 10. For example, 0xF1
        // becomes 0xB1.
        hash[8] = (byte)((hash[8] & 0x3f) | 0x80);
        // The Guid constructor reads the first three fields of the span in little-endian order, so
        // byte 6 becomes the low byte of the third group in the printed form.
        return new Guid(hash.AsSpan(0, 16));
    }

    /// <summary>
    /// Splits on spaces, ignoring runs of spaces, and drops words that exactly match "LLC", "Inc"
    /// or "Corporation". The match is case-sensitive, so "Inc." stays. At most three words are
    /// kept.
    /// </summary>
    private static string CreateShortName(string companyName)
    {
        var words = companyName.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(word => word is not ("LLC" or "Inc" or "Corporation"))
            .Take(3)
            .ToArray();
        // With two or three words the result is their upper-cased initials, so "acme widgets co"
        // gives "AWC". One word is returned as written, so "Acme LLC" gives "Acme". With no words
        // left, as for "" or "Inc", the result is "Forge".
        return words.Length > 1 ? string.Concat(words.Select(word => char.ToUpperInvariant(word[0]))) : words.FirstOrDefault() ?? "Forge";
    }
}
