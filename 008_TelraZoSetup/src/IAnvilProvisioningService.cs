namespace TelraZo.Setup;

/// <summary>
/// Establishes a company's Anvil cloud resources and the installation that rides on them.
/// </summary>
public interface IAnvilProvisioningService
{
    /// <summary>
    /// Provisions a fresh installation from the person's answers.
    /// </summary>
    /// <param name="request">The person's answers.</param>
    /// <param name="progress">Receives a <see cref="ProvisioningProgress"/> as each step completes.</param>
    /// <param name="cancellationToken">Stops the run.</param>
    /// <returns>A task that completes when provisioning has finished.</returns>
    Task ProvisionAsync(
        ProvisioningRequest request,
        IProgress<ProvisioningProgress> progress,
        CancellationToken cancellationToken = default);

    /// <summary>Updates an already-established installation.</summary>
    /// <param name="progress">Receives a <see cref="ProvisioningProgress"/> as each step completes.</param>
    /// <param name="cancellationToken">Stops the run.</param>
    /// <returns>A task that completes when the update has been applied.</returns>
    Task UpdateAsync(
        IProgress<ProvisioningProgress> progress,
        CancellationToken cancellationToken = default);

    /// <summary>Whether this installation has already been provisioned.</summary>
    bool IsEstablished => false;
}
