/*
 * Stands up a provisioned Anvil for the setup tests. It puts a throwaway self-signed certificate
 * in the current user's store, writes the provisioning state into a temporary data directory, sets
 * process environment variables from that state, and serves over Kestrel on a free loopback port.
 * Tests reach it through Client, which accepts only this certificate, or DirectorAsync, which also
 * signs in. Dispose takes the certificate out of the store and deletes the directory.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Mvc.Testing;
using TelraZo;
using TelraZo.Setup;

namespace Forge.Setup.Tests;

/// <summary>
/// One Anvil (024) in this process on Kestrel over HTTPS, started from what the TelraZo setup
/// leaves behind: the TelraZo service environment and provisioning-state.json in its data directory.
/// </summary>
public sealed class ProvisionedAnvil : IDisposable
{
    public const string Password = "Forge-Director-2026";
    private readonly WebApplicationFactory<Program> _factory = new();
    private readonly X509Certificate2 _certificate;

    public ProvisionedAnvil()
    {
        using (var key = RSA.Create(2048))
        {
            // The certificate is valid from a day before now to a week after; re-importing its PFX
            // export with PersistKeySet and Exportable gives a certificate whose private key stays
            // with it once it is added to the store.
            using var created = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(7));
            _certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable);
        }
        // The certificate goes into the current user's personal store, and its thumbprint goes
        // into the provisioning state below.
        using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            store.Add(_certificate);
        }

        var password = new SecureString();
        foreach (var character in Password) password.AppendChar(character);
        using var request = new ProvisioningRequest("Acme Widget Works", "Dana Director", "dana@acme.example", password);
        State = AnvilProvisioningState.For(request, string.Empty, _certificate.Thumbprint);
        // Each environment line is split at its first '=', so a value may itself contain '='; for
        // example A=b=c sets A to b=c.
        foreach (var line in State.ServiceEnvironment(request.Password))
            Environment.SetEnvironmentVariable(line[..line.IndexOf('=')], line[(line.IndexOf('=') + 1)..]);
        // DataDirectory's initializer runs before this constructor body, so the directory already
        // exists when the state file is written.
        File.WriteAllText(Path.Combine(DataDirectory, "provisioning-state.json"), State.ToJson());

        // Binding port 0 lets the OS pick a free port, and the listener is stopped again so
        // Kestrel can bind that port.
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // Nothing listens on the discard port, so the licence check fails at once and the Anvil
        // stays in its grace period.
        foreach (var (name, value) in new Dictionary<string, string>
                 {
                     ["TELRAZO_DATA_DIRECTORY"] = DataDirectory,
                     ["TELRAZO_LICENSE_SERVER_URL"] = "http://127.0.0.1:9",
                     ["TELRAZO_BIND_ADDRESS"] = "127.0.0.1",
                     ["TELRAZO_HTTPS_PORT"] = port.ToString()
                 })
            Environment.SetEnvironmentVariable(name, value);
        Address = $"https://127.0.0.1:{port}";
        // These variables are set after the service environment, so they win for any name the two
        // share; UseKestrel makes the factory listen on a real socket, so clients reach it at
        // Address.
        _factory.UseKestrel();
        _factory.StartServer();
    }

    public AnvilProvisioningState State { get; }
    public string DataDirectory { get; } = Directory.CreateTempSubdirectory("forge-setup-tests-").FullName;
    public string Address { get; }

    /// <summary>A client that trusts this Anvil's certificate, as its pin would.</summary>
    public HttpClient Client() => new(new SocketsHttpHandler
    {
        SslOptions = { RemoteCertificateValidationCallback = (_, certificate, _, _) => certificate?.GetCertHashString() == _certificate.Thumbprint }
    }) { BaseAddress = new Uri(Address) };

    /// <summary>
    /// Signs in with the provisioned director's email and the fixed password and returns a client
    /// carrying the bearer token; the caller disposes it.
    /// </summary>
    public async Task<HttpClient> DirectorAsync()
    {
        var client = Client();
        var signedIn = await client.PostAsJsonAsync("/api/v1/auth/token", new TokenRequest(State.DirectorEmail, Password));
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (await signedIn.Content.ReadFromJsonAsync<TokenResponse>())!.Token);
        return client;
    }

    public void Dispose()
    {
        // The server is disposed first, then the certificate leaves the store; an IOException from
        // deleting the directory is ignored so teardown still finishes.
        _factory.Dispose();
        using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            store.Remove(_certificate);
        }
        try { Directory.Delete(DataDirectory, recursive: true); } catch (IOException) { }
    }
}
