/*
 * Starts one Anvil host for the whole "Anvil" test collection and offers helpers that act as a
 * Hammer does. The constructor creates a self-signed certificate, adds it to the current user's
 * store, picks a free loopback port, and sets process environment variables before starting the
 * server. Pairing tokens are written straight into the trust store and redeemed by a real
 * AnvilClient. That pairing is how administrators are signed in, and the onboarding and engineer
 * helpers build on it. Dispose stops the server, takes the certificate out of the store and
 * deletes the data directory.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Forge.Domain;
using Forge.EngineerRegistry.Abstractions;
using Forge.Registries.Sqlite;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace Forge.Hammer.Tests;

/// <summary>
/// One real Anvil (024) in this process, on Kestrel over HTTPS with a self-signed certificate, so
/// Hammer's AnvilClient talks to it exactly as to a deployed Anvil, certificate pin included.
/// </summary>
public sealed class AnvilFixture : IDisposable
{
    /// <summary>
    /// The factory is switched to Kestrel in the constructor, so the Anvil listens on a real socket
    /// and clients connect over actual HTTPS.
    /// </summary>
    private readonly WebApplicationFactory<Program> _factory = new();
    /// <summary>
    /// A Guid in "N" form makes the directory unique to this fixture instance; Dispose removes it.
    /// </summary>
    private readonly string _dataDirectory = Path.Combine(Path.GetTempPath(), "forge-hammer-tests-" + Guid.NewGuid().ToString("N"));
    private readonly X509Certificate2 _certificate;

    public AnvilFixture()
    {
        using (var key = RSA.Create(2048))
        {
            var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Validity starts a day back, so the certificate is already valid even if clocks
            // differ slightly, and it lasts seven days.
            using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(7));
            // The certificate is reloaded from PFX with PersistKeySet and Exportable so that its
            // private key stays with it once it is added to the store. The server is given only
            // its thumbprint.
            _certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null,
                X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable);
        }
        using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            store.Add(_certificate);
        }

        // A listener on port 0 gets a free port from the OS, and it is stopped at once so the
        // Anvil can bind that port.
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        // OrganizationId and DirectorId are auto-property initializers, which run before the
        // constructor body, so they already hold their Guids here.
        foreach (var (name, value) in new Dictionary<string, string>
                 {
                     ["TELRAZO_ORGANIZATION_ID"] = OrganizationId.ToString("D"),
                     ["TELRAZO_COMPANY_NAME"] = "Hammer Test Works",
                     ["TELRAZO_DIRECTOR_ID"] = DirectorId.ToString("D"),
                     ["TELRAZO_DIRECTOR_NAME"] = "Dana Director",
                     ["TELRAZO_ADMIN_USERNAME"] = "dana@hammer.test",
                     ["TELRAZO_DATA_DIRECTORY"] = _dataDirectory,
                     // Nothing listens on the discard port, so the licence check fails at once and
                     // the Anvil stays in its grace period.
                     ["TELRAZO_LICENSE_SERVER_URL"] = "http://127.0.0.1:9",
                     ["TELRAZO_CERTIFICATE_THUMBPRINT"] = _certificate.Thumbprint,
                     ["TELRAZO_BIND_ADDRESS"] = "127.0.0.1",
                     ["TELRAZO_HTTPS_PORT"] = port.ToString()
                 })
            Environment.SetEnvironmentVariable(name, value);

        // Address uses the same port given to the server through the environment.
        Address = $"https://127.0.0.1:{port}";
        _factory.UseKestrel();
        _factory.StartServer();
    }

    public Guid OrganizationId { get; } = Guid.NewGuid();
    public Guid DirectorId { get; } = Guid.NewGuid();
    public string Address { get; }
    /// <summary>
    /// The certificate's SHA-256 hash as hex is the pin that pairing tokens carry.
    /// </summary>
    public string CertificateSha256 => _certificate.GetCertHashString(HashAlgorithmName.SHA256);
    public IServiceProvider Services => _factory.Services;

    /// <summary>A forge-pair: token for a one-time code stored the way Anvil stores pairing codes.</summary>
    public async Task<string> IssuePairingTokenAsync()
    {
        // Eight random bytes become a 16-character upper-case hex code. Only the SHA-256 hex of
        // that code is stored, so the plain code exists only in the returned token.
        var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
        var now = DateTimeOffset.UtcNow;
        await Services.GetRequiredService<HammerTrustStore>().CreateInvitationAsync(new HammerPairingInvitation(
            Guid.NewGuid(), OrganizationId, DirectorId,
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(code))), now, now.AddMinutes(15), null));
        // The token has version 1 and the same 15-minute expiry as the stored invitation, and it
        // carries the address, organization, code and certificate pin.
        var token = new HammerPairingToken(1, Address, OrganizationId, code, CertificateSha256, now.AddMinutes(15));
        // The JSON is encoded as base64url without padding: '=' is trimmed, '+' becomes '-' and
        // '/' becomes '_'.
        return "forge-pair:" + Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(token)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>
    /// A Hammer paired with the Anvil whose invited administrator is signed in; the administrator
    /// may direct every engineer of the Anvil.
    /// </summary>
    public async Task<AnvilClient> SignInAdministratorAsync()
    {
        // The token is parsed by the same method the Hammer's main window uses.
        var pairing = MainWindowViewModel.ParsePairingToken(await IssuePairingTokenAsync());
        using var device = new AnvilClient();
        // Pairing yields a device credential. This device creates the user and the invitation, and
        // the credential is needed again to redeem it.
        var (_, credential) = await device.PairAsync(pairing, Guid.NewGuid(), "Test Hammer");
        var userId = Guid.NewGuid();
        // Only engineers registered at this moment are granted, so OnboardAsync adds access for
        // engineers created later.
        var engineers = (await Services.GetRequiredService<IEngineerRegistry>().GetEngineersAsync(OrganizationId)).Select(engineer => engineer.EngineerId).ToArray();
        await device.SaveAnvilUserAsync(userId, new UpsertAnvilUserRequest($"Admin {userId:N}", $"{userId:N}@hammer.test", "Administrator", true, engineers));
        var invitation = MainWindowViewModel.ParseUserInvitation((await device.CreateUserInvitationAsync(userId, Address)).FileContent);
        var client = new AnvilClient();
        // Redeeming on a second client signs that client in as the invited administrator; the
        // pairing device is disposed when the method ends.
        await client.RedeemUserInvitationAsync(invitation.AnvilUrl, invitation.CertificateSha256, credential, invitation.InvitationCode, Guid.NewGuid(), "Test Hammer");
        return client;
    }

    /// <summary>The connection Hammer builds for a signed-in administrator: stores, kernel and providers.</summary>
    public async Task<HammerConnection> ConnectAsync(Forge.AI.Codex.ICodexExecutionToolHost codexToolHost)
    {
        var client = await SignInAdministratorAsync();
        // Session and organization are null-forgiven because both are expected to be present after
        // a successful redemption.
        return new HammerConnection(client, client.Session!, (await client.GetOrganizationAsync())!, codexToolHost);
    }

    /// <summary>
    /// A chatbot's answer to the new-engineer questionnaire: every standard question answered and
    /// one critical memory.
    /// </summary>
    public static string BotHandoff(string name) => JsonSerializer.Serialize(new
    {
        schema = "forge.bot-onboarding/v1",
        engineer = new { engineerId = (Guid?)null, engineerName = name.ToLowerInvariant(), displayName = name, initials = name[..2].ToUpperInvariant(), department = "Engineering", role = "Product Engineer", themeColor = "#00A3E0" },
        rulesOfEngagement = new { format = "markdown", content = $"{name} changes the ledger only with Director approval." },
        ownership = new { product = name + " ledger", primaryRepository = "ledger", secondaryRepositories = new[] { "shared" }, nodeName = "build-01", hostname = "build-01", operatingSystem = "Ubuntu", platform = "Linux", workingDirectory = "/srv/ledger", repositoryRoot = "/srv", preferredShell = (string?)null, sshSecretReference = (string?)null },
        knowledge = Forge.Onboarding.Abstractions.InstitutionalKnowledgeQuestions.All.Select(question => new { id = question.Id, answer = $"{name} knows: {question.Title}" }),
        criticalMemory = new[] { new { id = "ledger.close-window", category = "Operations", title = "Month-end close", answer = "No deploys during the close.", protectedMemory = true } }
    });

    /// <summary>
    /// Onboards an engineer from a bot hand-off as the administration window does, with access for
    /// the signed-in user.
    /// </summary>
    public static async Task<EngineerProfile> OnboardAsync(AnvilClient client, string name)
    {
        var result = await client.OnboardEngineerAsync(HammerBotOnboarding.Build(BotHandoff(name), (await client.GetOrganizationAsync())!, "hammer:test", null));
        // The signed-in user's account id is the session's DirectorId. The save rewrites that
        // account with its existing fields and appends the new engineer, so earlier grants are
        // kept.
        var me = (await client.GetAnvilUsersAsync()).Single(user => user.Account.UserId == client.Session!.DirectorId);
        await client.SaveAnvilUserAsync(me.Account.UserId, new UpsertAnvilUserRequest(me.Account.DisplayName, me.Account.Email!, me.Account.Role, true, [.. me.EngineerIds, result.Engineer.EngineerId], me.Account.HumanCostRate, me.Account.RateCurrency));
        return result.Engineer;
    }

    /// <summary>An engineer registered directly in the Anvil, ready for checkout.</summary>
    public async Task<EngineerProfile> AddEngineerAsync(string name)
    {
        // The initials come from name[..2], so name needs at least two characters or this throws.
        var engineer = new EngineerProfile(Guid.NewGuid(), OrganizationId, name.ToLowerInvariant(), name, name[..2].ToUpperInvariant(),
            "Engineering", "Product Engineer", name + " product", "repositories:" + name, [],
            new NodeAssignment(Guid.NewGuid(), "unassigned", "not-assigned", "Other", "Unassigned", "workspace:" + name, "repositories:" + name, null!, "pwsh"),
            ["git"], new EngineerPreferences("#00A3E0", string.Empty, "verified-standard", new Dictionary<string, string>()), 1);
        // The engineer is written straight into the server's registry through its services,
        // without going through the HTTP API.
        await Services.GetRequiredService<IEngineerRegistry>().UpsertEngineerAsync(engineer);
        return engineer;
    }

    public void Dispose()
    {
        // The server is stopped before its certificate is removed from the store it was loaded
        // from.
        _factory.Dispose();
        using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            store.Remove(_certificate);
        }
        _certificate.Dispose();
        // An IOException leaves the data directory behind instead of failing the test run.
        try { Directory.Delete(_dataDirectory, true); } catch (IOException) { }
    }
}

/// <summary>
/// Every test class marked [Collection("Anvil")] shares one AnvilFixture. xUnit creates it once,
/// disposes it after the last of those classes, and does not run them in parallel.
/// </summary>
[CollectionDefinition(Name)]
public sealed class AnvilCollection : ICollectionFixture<AnvilFixture>
{
    public const string Name = "Anvil";
}

/// <summary>A Codex tool host for connections whose tests never reason through Codex.</summary>
internal sealed class NoCodexTools : Forge.AI.Codex.ICodexExecutionToolHost
{
    /// <summary>
    /// Both members throw NotSupportedException, so any test that reaches Codex fails at once.
    /// </summary>
    public Task<string> ListSparksAsync(Forge.AI.Abstractions.AIExecutionContext context, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task<string> ExecuteAsync(Forge.AI.Abstractions.AIExecutionContext context, Forge.AI.Abstractions.AIExecutionRequest request, CancellationToken cancellationToken = default) => throw new NotSupportedException();
}
