using System.Security.Claims;
using System.Security.Cryptography.X509Certificates;
using Forge.Registries.Sqlite;
using Microsoft.AspNetCore.Authorization;

namespace TelraZo
{
    /// <summary>
    /// Artifact manifests share telrazo.db; no endpoint of this server reads them, so starting up
    /// needs nothing from it.
    /// </summary>
    public sealed class AnvilArtifactManifestStore(string connectionString)
    {
        public Task InitializeAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    }

    /// <summary>
    /// Finds the Anvil TLS certificate by thumbprint in the machine's personal store (the current
    /// user's off Windows, like CertificateSecretVault); null when none is configured or found.
    /// </summary>
    public static class AnvilCertificateLoader
    {
        public static X509Certificate2? Load(string thumbprint)
        {
            if (string.IsNullOrWhiteSpace(thumbprint)) return null;
            using var store = new X509Store(StoreName.My, OperatingSystem.IsWindows() ? StoreLocation.LocalMachine : StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            return store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint.Replace(" ", string.Empty).ToUpperInvariant(), validOnly: false)
                .OfType<X509Certificate2>().FirstOrDefault(certificate => certificate.HasPrivateKey);
        }
    }

    /// <summary>
    /// Loads the licence state and asks the licence server once before requests are served.
    /// </summary>
    public sealed class AnvilLicenseInitializer(AnvilLicenseManager licensing) : IHostedService
    {
        public Task StartAsync(CancellationToken cancellationToken) => licensing.InitializeAsync(cancellationToken);

        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}

namespace Forge.Onboarding
{
    public sealed class TrustedHammerRequirement : IAuthorizationRequirement;

    /// <summary>
    /// Met only when the caller's token names a Hammer that this Anvil's organization still trusts.
    /// </summary>
    public sealed class TrustedHammerAuthorizationHandler(HammerTrustStore trust, TelraZo.AnvilOptions options) : AuthorizationHandler<TrustedHammerRequirement>
    {
        protected override async Task HandleRequirementAsync(AuthorizationHandlerContext context, TrustedHammerRequirement requirement)
        {
            if (Guid.TryParse(context.User.FindFirstValue("forge_hammer_id"), out var hammerId) &&
                await trust.FindAsync(hammerId) is { Revoked: false } hammer && hammer.OrganizationId == options.OrganizationId)
            {
                context.Succeed(requirement);
            }
        }
    }
}
