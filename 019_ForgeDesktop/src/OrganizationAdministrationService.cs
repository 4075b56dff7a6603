/*
 * Manages each organization's provider configuration, its API key and its engineers' provider
 * overrides for the desktop app. Organizations and engineers come from their registries and
 * configurations from a provider. Keys go to one of two secret stores, chosen once from the
 * administration context, through the private StoreAsync, Exists and Delete helpers.
 * Configurations refer to a key only by a reference string. When the vault is the active store,
 * reads copy keys that exist only in the legacy store into it.
 */
namespace Forge.Desktop;

using Forge.Domain;
    using Forge.EngineerRegistry.Abstractions;
    using Forge.OrganizationRegistry.Abstractions;
    using Forge.Registries.Sqlite;

public sealed class OrganizationAdministrationService : IOrganizationAdministrationService
{
    private readonly IOrganizationRegistry _organizations;
    private readonly IOrganizationConfigurationProvider _configurations;
    private readonly IEngineerRegistry _engineers;
    private readonly CertificateSecretVault _secrets;
    private readonly WindowsCredentialSecretProvider _legacySecrets;
    /// <summary>
    /// True when the context is not administration. All store, exists and delete calls go to the
    /// legacy Windows store when this is set, otherwise to the certificate vault.
    /// </summary>
    private readonly bool _perUser;
    public OrganizationAdministrationService(IOrganizationRegistry organizationRegistry, IOrganizationConfigurationProvider configurationProvider, IEngineerRegistry engineerRegistry, CertificateSecretVault secretProvider, WindowsCredentialSecretProvider legacySecretProvider, AnvilAdministrationContext context)
    {
        _organizations = organizationRegistry;
        _configurations = configurationProvider;
        _engineers = engineerRegistry;
        _secrets = secretProvider;
        _legacySecrets = legacySecretProvider;
        _perUser = !context.IsAdministration;
    }

    // Keys are kept where the AI providers read them: the Anvil certificate vault in Anvil
    // administration, Windows Credential Manager in per-user mode, which has no Anvil certificate.
    private Task StoreAsync(Guid organizationId, string reference, string value, CancellationToken cancellationToken) => _perUser
        ? _legacySecrets.StoreAsync(organizationId, reference, value, cancellationToken)
        : _secrets.StoreAsync(organizationId, reference, value, cancellationToken);
    /// <summary>
    /// Checks only the active store, so a key held only in the other store reads as missing.
    /// </summary>
    private bool Exists(Guid organizationId, string reference) => _perUser ? _legacySecrets.Exists(organizationId, reference) : _secrets.Exists(organizationId, reference);
    private void Delete(Guid organizationId, string reference)
    {
        if (_perUser) _legacySecrets.Delete(organizationId, reference);
        else _secrets.Delete(organizationId, reference);
    }

    /// <summary>
    /// Creates a default configuration for each organization that has none yet. Organizations that
    /// already have one are skipped, so running this again changes nothing for them.
    /// </summary>
    public async Task EnsureDefaultsAsync(CancellationToken cancellationToken = default)
    {
        foreach (var organization in await _organizations.GetOrganizationsAsync(cancellationToken))
        {
            if (await _configurations.GetAsync(organization.Id, cancellationToken) is not null)
            {
                continue;
            }

            // Stays empty unless a key is supplied, so the default configuration then points at no
            // secret.
            var reference = string.Empty;
            // Only an organization whose short name matches "GT", ignoring case, gets a key from
            // the environment. The process variable is tried first, and the user-level variable
            // only when that returns null.
            var suppliedKey = string.Equals(organization.ShortName, "GT", StringComparison.OrdinalIgnoreCase)
                ? Environment.GetEnvironmentVariable("OPENAI_API_KEY") ?? Environment.GetEnvironmentVariable("OPENAI_API_KEY", EnvironmentVariableTarget.User)
                : null;
            if (!string.IsNullOrWhiteSpace(suppliedKey))
            {
                reference = CertificateSecretVault.CreateReference(organization.Id);
                await StoreAsync(organization.Id, reference, suppliedKey, cancellationToken);
            }

            await _configurations.SaveAsync(DefaultConfiguration(organization.Id) with { SecretReference = reference }, cancellationToken);
        }
    }

    /// <summary>
    /// Builds one record per organization. A missing configuration is replaced by the default in
    /// memory but is not saved.
    /// </summary>
    public async Task<IReadOnlyList<OrganizationAdministrationRecord>> GetOrganizationsAsync(CancellationToken cancellationToken = default)
    {
        var records = new List<OrganizationAdministrationRecord>();
        foreach (var organization in await _organizations.GetOrganizationsAsync(cancellationToken))
        {
            var configuration = await _configurations.GetAsync(organization.Id, cancellationToken) ?? DefaultConfiguration(organization.Id);
            // In Anvil administration, keys that exist only in the legacy store are copied into the
            // vault on read, under the same reference, so later reads find them in the vault. The
            // legacy copy is left in place. Per user, the legacy store is where keys are kept.
            if (!string.IsNullOrWhiteSpace(configuration.SecretReference) && !Exists(organization.Id, configuration.SecretReference) && _legacySecrets.Exists(organization.Id, configuration.SecretReference))
            {
                var legacySecret = await _legacySecrets.ResolveAsync(organization.Id, configuration.SecretReference, cancellationToken);
                await StoreAsync(organization.Id, configuration.SecretReference, legacySecret, cancellationToken);
            }

            // The flag shows whether the referenced key is in the active store. It is false for an
            // empty reference unless the store reports one under it.
            records.Add(new(organization, configuration, Exists(organization.Id, configuration.SecretReference)));
        }

        return records;
    }

    public async Task<OrganizationAdministrationRecord> SaveOrganizationAsync(Organization organization, OrganizationConfiguration configuration, string? replacementApiKey, CancellationToken cancellationToken = default)
    {
        // Both checks run before any key is stored or any record is written.
        if (string.IsNullOrWhiteSpace(organization.Name)) throw new InvalidDataException("Organization name is required.");
        if (configuration.OrganizationId != organization.Id) throw new InvalidDataException("Configuration and organization IDs must match.");
        var reference = configuration.SecretReference;
        // A null or whitespace key keeps the configuration's existing reference. A real key gets a
        // new reference from the vault, and the key under the old reference is not deleted here.
        if (!string.IsNullOrWhiteSpace(replacementApiKey))
        {
            reference = CertificateSecretVault.CreateReference(organization.Id);
            await StoreAsync(organization.Id, reference, replacementApiKey, cancellationToken);
        }

        await _organizations.UpsertOrganizationAsync(organization, cancellationToken);
        // The record is built from the configuration the provider returns, not the one passed in.
        var saved = await _configurations.SaveAsync(configuration with { SecretReference = reference }, cancellationToken);
        return new(organization, saved, Exists(organization.Id, saved.SecretReference));
    }

    /// <summary>
    /// Deletes the key from the active store at once. The configuration that names the reference is
    /// left unchanged.
    /// </summary>
    public Task RemoveCredentialAsync(Guid organizationId, string secretReference, CancellationToken cancellationToken = default)
    {
        // A cancelled token throws before anything is deleted.
        cancellationToken.ThrowIfCancellationRequested();
        Delete(organizationId, secretReference);
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<EngineerProfile>> GetEngineersAsync(Guid organizationId, CancellationToken cancellationToken = default) => _engineers.GetEngineersAsync(organizationId, cancellationToken);
    /// <summary>
    /// When useOrganizationProvider is true, reasoning stays null, which clears any override the
    /// engineer had. Otherwise the provider profile and model are required, and a key must exist
    /// for that engineer and profile.
    /// </summary>
    public async Task<EngineerProfile> SaveEngineerAsync(EngineerProfile engineer, bool useOrganizationProvider, string? providerProfile, string? model, string? replacementApiKey, CancellationToken cancellationToken = default)
    {
        EngineerReasoningOverride? reasoning = null;
        if (!useOrganizationProvider)
        {
            if (string.IsNullOrWhiteSpace(providerProfile) || string.IsNullOrWhiteSpace(model))
            {
                throw new InvalidDataException("Provider and model are required for a Product Engineer override.");
            }

            // The reference is built from the organization, the engineer and the untrimmed
            // profile, while the saved override holds the trimmed profile.
            var reference = CertificateSecretVault.CreateEngineerProviderReference(engineer.OrganizationId, engineer.EngineerId, providerProfile);
            if (!string.IsNullOrWhiteSpace(replacementApiKey))
            {
                await StoreAsync(engineer.OrganizationId, reference, replacementApiKey, cancellationToken);
            }

            // A key stored earlier under this reference also satisfies the check, so a replacement
            // key is needed only the first time.
            if (!Exists(engineer.OrganizationId, reference))
            {
                throw new InvalidDataException($"Enter the {providerProfile} API key before assigning this provider to {engineer.DisplayName}.");
            }

            reasoning = new(providerProfile.Trim(), model.Trim(), reference);
        }

        // The version is raised by one before the upsert, so an engineer at version 3 is saved as
        // version 4.
        var saved = engineer with { Preferences = engineer.Preferences with { Reasoning = reasoning }, Version = engineer.Version + 1 };
        await _engineers.UpsertEngineerAsync(saved, cancellationToken);
        return saved;
    }

    /// <summary>
    /// The secret reference is empty, and callers set it with a with-expression. The last record is
    /// stamped with the current UTC time, so two calls never give equal values.
    /// </summary>
    public static OrganizationConfiguration DefaultConfiguration(Guid organizationId) => new(
        organizationId,
        "OpenAI",
        "gpt-5.6",
        string.Empty,
        "Local only - Relay not configured",
        6000,
        12,
        8,
        12,
        6,
        "Require verified evidence. Require explicit approval before destructive or externally visible actions.",
        "Build only from verified facts, approved decisions, mission outcomes, and explicit knowledge promotion.",
        0,
        new(0m, "USD", 10m, 50m, 50m, 0m, 0m, "https://platform.openai.com/settings/organization/billing/overview", DateTimeOffset.UtcNow));
}
