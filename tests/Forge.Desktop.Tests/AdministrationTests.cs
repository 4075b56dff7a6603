using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Forge.AI.Abstractions;
using Forge.Domain;
using Forge.EngineerRegistry.Abstractions;
using Forge.Licensing.Contracts;
using Forge.Onboarding.Abstractions;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace Forge.Desktop.Tests;

public sealed class AdministrationTests
{
    [Fact]
    public async Task SavesAnOrganizationAndAnEngineerWithTheirKeysWhereTheProvidersReadThem()
    {
        using var key = RSA.Create(2048);
        using var certificate = new CertificateRequest("CN=TelraZo test", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddHours(1));
        using var store = new X509Store(StoreName.My, OperatingSystem.IsWindows() ? StoreLocation.LocalMachine : StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(certificate);
        var directory = Directory.CreateTempSubdirectory("forge-admin-").FullName;
        try
        {
            var services = new ServiceCollection();
            DesktopServices.Add(services, directory, Path.Combine(directory, "telrazo.db"), true, null, certificate.Thumbprint);
            using var provider = services.BuildServiceProvider();
            await provider.GetRequiredService<IRegistryInitializer>().InitializeAsync();
            var request = DesktopRequests.Onboarding();
            var engineer = (await provider.GetRequiredService<IEngineerOnboardingService>().OnboardAsync(request, Path.Combine(directory, "Packages"))).Engineer;
            var administration = provider.GetRequiredService<IOrganizationAdministrationService>();
            var secrets = provider.GetRequiredService<ISecretProvider>();
            var organizationId = request.Organization.Id;

            await administration.SaveOrganizationAsync(request.Organization with { Name = "Acme Widgets" },
                OrganizationAdministrationService.DefaultConfiguration(organizationId) with { ProviderProfile = "Anthropic", Model = "claude-sonnet-5" }, "sk-organization");
            var saved = Assert.Single(await administration.GetOrganizationsAsync());
            Assert.Equal(("Acme Widgets", "Anthropic", true), (saved.Organization.Name, saved.Configuration!.ProviderProfile, saved.HasCredential));
            Assert.Equal("sk-organization", await secrets.ResolveAsync(organizationId, saved.Configuration.SecretReference));

            await administration.SaveEngineerAsync(engineer with { DisplayName = "Ada Lovelace" }, false, "OpenAI", "gpt-5.6", "sk-engineer");
            var stored = Assert.Single(await administration.GetEngineersAsync(organizationId));
            Assert.Equal(("Ada Lovelace", "OpenAI", engineer.Version + 1), (stored.DisplayName, stored.Preferences.Reasoning!.ProviderProfile, stored.Version));
            Assert.Equal("sk-engineer", await secrets.ResolveAsync(organizationId, stored.Preferences.Reasoning.SecretReference));
            await Assert.ThrowsAsync<InvalidDataException>(() => administration.SaveEngineerAsync(stored, false, "Anthropic", "claude-sonnet-5", null));
        }
        finally
        {
            store.Remove(certificate);
            SqliteConnection.ClearAllPools();
            Directory.Delete(directory, true);
        }
    }

    [Fact]
    public async Task ALockedAnvilLicenseDisallowsAdministrationAndTheLicenseServerGrantsNothing()
    {
        using var anvil = new Anvil(graceEndsAt: DateTimeOffset.UtcNow.AddDays(-1));
        Assert.Equal(HttpStatusCode.OK, (await anvil.CreateClient().GetAsync("/api/v1/license")).StatusCode);
        Environment.SetEnvironmentVariable("TELRAZO_LICENSE_SERVER_URL", anvil.LicenseServer);
        var licensing = new AnvilLicenseAdministrationService(anvil.DataDirectory);
        Environment.SetEnvironmentVariable("TELRAZO_LICENSE_SERVER_URL", null);

        var status = await licensing.GetStatusAsync(true);
        Assert.Equal((AnvilLicenseStatus.Locked, false), (status!.License.Status, status.OperationAllowed));
        await Assert.ThrowsAsync<InvalidOperationException>(() => licensing.RedeemAsync("FREE-FOREVER"));
        Assert.Null(await licensing.RequestRecoveryAsync());
        Assert.Null(await licensing.CompleteRecoveryAsync("123456"));
        Assert.Null(await new AnvilLicenseAdministrationService(Path.Combine(anvil.DataDirectory, "none")).GetStatusAsync(true));
    }
}
