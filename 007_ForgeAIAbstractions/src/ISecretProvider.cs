/*
 * Contract for resolving a secret reference to its value within one organization.
 */
namespace Forge.AI.Abstractions;

public interface ISecretProvider
{
    Task<string> ResolveAsync(Guid organizationId, string secretReference, CancellationToken cancellationToken = default);
}
