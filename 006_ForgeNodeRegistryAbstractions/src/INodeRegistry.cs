/*
 * Declares an asynchronous store of node registrations with a separate initialization step, a full
 * listing and insert-or-update writes.
 */
using Forge.Domain;

namespace Forge.NodeRegistry.Abstractions;

public interface INodeRegistry
{
    Task InitializeAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<NodeRegistration>> GetNodesAsync(CancellationToken cancellationToken = default);
    Task UpsertAsync(NodeRegistration node, CancellationToken cancellationToken = default);
}
