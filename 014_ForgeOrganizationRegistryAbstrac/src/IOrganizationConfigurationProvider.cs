namespace Forge.OrganizationRegistry.Abstractions;

public interface IOrganizationConfigurationProvider
{
    /// <summary>
    /// Null until a configuration has been saved for the organization.
    /// </summary>
    Task<OrganizationConfiguration?> GetAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns a configuration, which may differ from the argument; keep the returned instance.
    /// </summary>
    Task<OrganizationConfiguration> SaveAsync(
        OrganizationConfiguration configuration,
        CancellationToken cancellationToken = default);
}
