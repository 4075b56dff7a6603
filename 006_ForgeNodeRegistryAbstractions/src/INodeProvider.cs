/*
 * Declares an asynchronous source that lists node registrations and returns engineer statuses
 * keyed by Guid.
 */
using Forge.Domain;

namespace Forge.NodeRegistry.Abstractions;

public interface INodeProvider
{
    Task<IReadOnlyList<NodeRegistration>> GetNodesAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyDictionary<Guid, EngineerStatus>> GetEngineerStatusesAsync(CancellationToken cancellationToken = default);
}
