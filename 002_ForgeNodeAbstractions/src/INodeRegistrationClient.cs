/*
 * Asynchronous registration contract; callers pass only a cancellation token, so implementations
 * supply all registration data.
 */
namespace Forge.Node.Abstractions;

public interface INodeRegistrationClient
{
    Task RegisterAsync(CancellationToken cancellationToken = default);
}
