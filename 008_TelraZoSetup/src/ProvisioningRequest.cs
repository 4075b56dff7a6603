using System.Security;

namespace TelraZo.Setup;

/// <summary>The person's answers, as gathered by the first screens of the wizard.</summary>
/// <param name="CompanyName">The registered company name.</param>
/// <param name="DirectorName">The director's full name.</param>
/// <param name="EmailAddress">The director's email address.</param>
/// <param name="Password">
/// The password the director will use. Held as a <see cref="SecureString"/> so it is never an ordinary
/// string.
/// </param>
public sealed record ProvisioningRequest(
    string CompanyName,
    string DirectorName,
    string EmailAddress,
    SecureString Password) : IDisposable
{
    /// <inheritdoc/>
    public void Dispose() => Password.Dispose();
}
