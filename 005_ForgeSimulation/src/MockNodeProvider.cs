/*
 * Produces node registrations and engineer statuses without contacting real nodes, deriving both
 * from every engineer of every registered organization. Both public methods call the same helper
 * that walks organizations and gathers their engineers. Nodes come from each engineer's node
 * assignment and repositories and are stamped with the current time and a constant true. Statuses
 * are all Active, with a branch name built from the engineer's product ownership.
 */
using Forge.Domain;
using Forge.EngineerRegistry.Abstractions;
using Forge.NodeRegistry.Abstractions;
using Forge.OrganizationRegistry.Abstractions;

namespace Forge.Simulation;

public sealed class MockNodeProvider(
    IEngineerRegistry engineerRegistry,
    IOrganizationRegistry organizationRegistry) : INodeProvider
{
    public async Task<IReadOnlyList<NodeRegistration>> GetNodesAsync(
        CancellationToken cancellationToken = default)
    {
        var engineers = await GetAllEngineersAsync(cancellationToken).ConfigureAwait(false);
        return engineers
            .Select(engineer => new NodeRegistration(
                engineer.NodeAssignment.NodeId,
                engineer.OrganizationId,
                engineer.EngineerId,
                engineer.NodeAssignment.NodeName,
                engineer.NodeAssignment.Platform,
                engineer.AllRepositories,
                engineer.Capabilities,
                DateTimeOffset.UtcNow,
                true))
            .ToArray();
    }

    public async Task<IReadOnlyDictionary<Guid, EngineerStatus>> GetEngineerStatusesAsync(
        CancellationToken cancellationToken = default)
    {
        var engineers = await GetAllEngineersAsync(cancellationToken).ConfigureAwait(false);
        // Keyed by engineer id; ToDictionary throws ArgumentException if the same engineer id is
        // returned under two organizations.
        return engineers.ToDictionary(
            engineer => engineer.EngineerId,
            engineer => new EngineerStatus(
                engineer.EngineerId,
                EngineerOperationalStatus.Active,
                "feature/" + Slug(engineer.ProductOwnership) + "-mission",
                $"Continuing the {engineer.ProductOwnership} engineering mission",
                94,
                3,
                DateTimeOffset.UtcNow));
    }

    private async Task<IReadOnlyList<EngineerProfile>> GetAllEngineersAsync(CancellationToken cancellationToken)
    {
        var engineers = new List<EngineerProfile>();
        // Organizations are read one at a time, so engineers come back grouped in the order the
        // registry lists organizations.
        var organizations = await organizationRegistry.GetOrganizationsAsync(cancellationToken).ConfigureAwait(false);

        foreach (var organization in organizations)
        {
            engineers.AddRange(await engineerRegistry.GetEngineersAsync(organization.Id, cancellationToken)
                .ConfigureAwait(false));
        }

        return engineers;
    }

    /// <summary>
    /// Lowercases the text and replaces each character that is not a letter or digit with '-',
    /// keeping the length: "Billing API" becomes "billing-api", and "Data &amp; Search" becomes
    /// "data---search".
    /// </summary>
    private static string Slug(string value) => new(value.ToLowerInvariant()
        .Select(character => char.IsLetterOrDigit(character) ? character : '-')
        .ToArray());
}
