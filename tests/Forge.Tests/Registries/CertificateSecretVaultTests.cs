/*
 * Checks that a secret stored in a certificate-backed vault reads back only for the organization
 * it was stored under. The test makes a self-signed RSA certificate valid for about an hour and
 * adds it to the personal store. It gives the vault that certificate's lowercase thumbprint and a
 * fresh temp directory. The finally block removes the certificate and deletes the directory even
 * when an assertion fails.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Forge.Registries.Sqlite;

namespace Forge.Tests.Registries;

public sealed class CertificateSecretVaultTests
{
    [Fact]
    public async Task SecretsStoredUnderTheOrganizationResolveOnlyForIt()
    {
        using var key = RSA.Create(2048);
        using var certificate = new CertificateRequest("CN=Forge vault test", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddHours(1));
        using var store = new X509Store(StoreName.My, OperatingSystem.IsWindows() ? StoreLocation.LocalMachine : StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(certificate);
        var directory = Path.Combine(Path.GetTempPath(), $"forge-vault-{Guid.NewGuid():N}");
        try
        {
            var vault = new CertificateSecretVault(directory, certificate.Thumbprint.ToLowerInvariant());
            var organizationId = Guid.NewGuid();
            var reference = CertificateSecretVault.CreateReference(organizationId);

            await vault.StoreAsync(organizationId, reference, "sk-organization-key");

            Assert.True(vault.Exists(organizationId, reference));
            Assert.Equal("sk-organization-key", await vault.ResolveAsync(organizationId, reference));
            // Reusing the same reference under a different, fresh organization id must throw, so
            // the reference alone does not resolve the secret.
            await Assert.ThrowsAsync<InvalidOperationException>(() => vault.ResolveAsync(Guid.NewGuid(), reference));
        }
        finally
        {
            store.Remove(certificate);
            if (Directory.Exists(directory)) Directory.Delete(directory, true);
        }
    }
}
