/*
 * Contract for managing organizations and their engineers: it ensures defaults, lists and saves
 * organizations with their configuration, removes a stored credential by secret reference, and
 * lists and saves engineer profiles per organization. Both save methods take a nullable
 * replacement API key. An engineer save either uses the organization's provider or supplies its
 * own provider profile and model.
 */
using Forge.Domain;
using Forge.EngineerRegistry.Abstractions;
using Forge.OrganizationRegistry.Abstractions;

namespace Forge.Desktop;

public interface IOrganizationAdministrationService
{
    Task EnsureDefaultsAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<OrganizationAdministrationRecord>> GetOrganizationsAsync(CancellationToken cancellationToken = default);
    Task<OrganizationAdministrationRecord> SaveOrganizationAsync(Organization organization, OrganizationConfiguration configuration, string? replacementApiKey, CancellationToken cancellationToken = default);
    Task RemoveCredentialAsync(Guid organizationId, string secretReference, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<EngineerProfile>> GetEngineersAsync(Guid organizationId, CancellationToken cancellationToken = default);
    Task<EngineerProfile> SaveEngineerAsync(EngineerProfile engineer, bool useOrganizationProvider, string? providerProfile, string? model, string? replacementApiKey, CancellationToken cancellationToken = default);
}
