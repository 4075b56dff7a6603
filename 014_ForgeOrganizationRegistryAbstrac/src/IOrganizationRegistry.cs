using Forge.Domain;

namespace Forge.OrganizationRegistry.Abstractions;

public interface IOrganizationRegistry
{
    Task<IReadOnlyList<Organization>> GetOrganizationsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Null when no organization with that id is registered.
    /// </summary>
    Task<Organization?> GetOrganizationAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the whole Organization record rather than separate fields, and no separate create
    /// method is declared, so callers always pass a complete organization.
    /// </summary>
    Task UpsertOrganizationAsync(
        Organization organization,
        CancellationToken cancellationToken = default);
}
