using Forge.AI.Abstractions;

namespace Forge.Hammer;

/// <summary>
/// Resolves Anvil-managed model credentials without exposing them through AI abstractions.
/// </summary>
public sealed class AnvilSecretProvider(AnvilClient client, Guid connectedOrganizationId)
    : ISecretProvider
{
    /// <summary>
    /// Resolves secret material for the connected organization.
    /// </summary>
    /// <param name="organizationId">Organization requesting the secret.</param>
    /// <param name="secretReference">Anvil secret reference.</param>
    /// <param name="cancellationToken">Token that cancels the resolution request.</param>
    /// <returns>The resolved secret material.</returns>
    public Task<string> ResolveAsync(
        Guid organizationId,
        string secretReference,
        CancellationToken cancellationToken = default)
    {
        // The check runs before any call to the client, so a mismatched organization never reaches
        // Anvil; callers get an exception instead of another organization's credentials.
        if (organizationId != connectedOrganizationId)
            throw new InvalidOperationException(
                "Hammer cannot resolve a secret from a different Anvil organization.");

        // Only the secret reference is forwarded; the client is bound to the connected
        // organization, so the organization id is not passed on.
        return client.ResolveSecretAsync(secretReference, cancellationToken);
    }
}
