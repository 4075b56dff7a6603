/*
 * Hosts the Anvil in memory for server tests. Each factory gets its own temporary data directory
 * and the configuration the setup program would write: organization, director, an admin login with
 * a hashed password, and a licence server URL. The licence server is one stub, started lazily and
 * shared by every factory in the process. Helpers sign the director in once and cache the token,
 * onboard engineers, pair a Hammer through an invitation written straight to the trust store, and
 * enrol a Spark from the key file the create endpoint returns. Dispose shuts the host down first
 * and then removes the data directory.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Forge.Domain;
using Forge.EngineerRegistry.Abstractions;
using Forge.Onboarding.Abstractions;
using Forge.Registries.Sqlite;
using Forge.Stubs;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.DependencyInjection;
using TelraZo;

namespace Forge.Server.Tests;

/// <summary>
/// One Anvil over its own temporary data directory, provisioned as the setup program would, with
/// its licence server pointed at the always-refusing stand-in.
/// </summary>
public sealed class AnvilFactory : WebApplicationFactory<Program>
{
    public const string DirectorEmail = "dana@acme.example";
    public const string Password = "Forge-Director-1";
    public static readonly Guid OrganizationId = Guid.Parse("6f1c2a4e-3b5d-4c7e-9a10-2b3c4d5e6f70");
    public static readonly Guid DirectorId = Guid.Parse("0d9e8f7a-6b5c-4d3e-8f21-0a1b2c3d4e5f");
    /// <summary>
    /// Lazy shares one stub across all factories and starts it on first use; only its address is
    /// kept.
    /// </summary>
    private static readonly Lazy<Task<string>> LicenseServer = new(async () =>
    {
        var stub = StubServer.Build(["--urls", "http://127.0.0.1:0"]);
        await stub.StartAsync();
        return stub.Urls.First();
    });

    /// <summary>
    /// A fresh folder with the anvil- prefix for each factory instance.
    /// </summary>
    public string DataDirectory { get; } = Directory.CreateTempSubdirectory("anvil-").FullName;

    /// <summary>A grace end in provisioning-state.json replaces the 10-day default; call before the first client.</summary>
    public AnvilFactory WithGraceEndingAt(DateTimeOffset expires)
    {
        // The grace start is written ten days before the given end.
        File.WriteAllText(Path.Combine(DataDirectory, "provisioning-state.json"), JsonSerializer.Serialize(new
        {
            licenseGraceStartedUtc = expires.AddDays(-10),
            licenseGraceExpiresUtc = expires
        }));
        return this;
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("Anvil:DataDirectory", DataDirectory);
        builder.UseSetting("Anvil:AllowInsecureHttp", "true");
        // ConfigureWebHost is synchronous, so it blocks on the lazy start task.
        builder.UseSetting("Anvil:LicenseServerUrl", LicenseServer.Value.GetAwaiter().GetResult());
        builder.UseSetting("Anvil:OrganizationId", OrganizationId.ToString());
        builder.UseSetting("Anvil:CompanyName", "Acme Widget Works");
        builder.UseSetting("Anvil:DirectorId", DirectorId.ToString());
        builder.UseSetting("Anvil:DirectorName", "Dana Director");
        builder.UseSetting("Anvil:AdminUsername", DirectorEmail);
        // PasswordHasher's default does not use the user argument, so null is passed. The stored
        // hash verifies Password.
        builder.UseSetting("Anvil:AdminPasswordHash", new PasswordHasher<object>().HashPassword(null!, Password));
    }

    /// <summary>
    /// Each call posts a new token request, so each one counts against the sign-in limit.
    /// </summary>
    public async Task<HttpResponseMessage> SignInAsync(string password) =>
        await CreateClient().PostAsJsonAsync("/api/v1/auth/token", new TokenRequest(DirectorEmail, password));

    private Task<TokenResponse?>? _director;

    /// <summary>A client with the director's token, signed in once: sign-in allows 8 attempts a minute.</summary>
    public async Task<HttpClient> DirectorAsync()
    {
        // The first call stores the token task and later calls await that same task, so sign-in
        // happens once per factory.
        var token = await (_director ??= ReadTokenAsync());
        var client = CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token!.Token);
        return client;

        async Task<TokenResponse?> ReadTokenAsync() => await (await SignInAsync(Password)).Content.ReadFromJsonAsync<TokenResponse>();
    }

    /// <summary>
    /// A full onboarding request with a fresh engineer id in the test organization, answering every
    /// institutional knowledge question.
    /// </summary>
    public static EngineerOnboardingRequest Onboarding(string name) => new(
        new Organization(OrganizationId, "Acme Widget Works", "AWW", "#55D6BE"),
        new EngineerProfile(Guid.NewGuid(), OrganizationId, name, name, "EN", "Platform", "Product Engineer", "Billing",
            "/srv/repos/billing", [], new NodeAssignment(Guid.Empty, "node-1", "build-01", "Linux", "linux-x64", "/srv/repos/billing",
                "/srv/repos/billing", "", "bash"), ["C#"], new EngineerPreferences("#336699", "", "default", new Dictionary<string, string>()), 1),
        new RulesOfEngagementInput("markdown", "# Rules\nWork only on the billing module.", "rules.md"),
        InstitutionalKnowledgeQuestions.All.Select(question => new KnowledgeAnswer(question.Id, question.Category, question.Title, "Recorded for " + name)).ToArray(),
        null, "tests", DateTimeOffset.UtcNow);

    public static async Task<EngineerProfile> OnboardAsync(HttpClient director, string name)
    {
        var response = await director.PostAsJsonAsync("/api/v1/engineers/onboarding", Onboarding(name));
        // Onboarding must answer 201 Created; the profile comes from the result body.
        Assert.Equal(System.Net.HttpStatusCode.Created, response.StatusCode);
        return (await response.Content.ReadFromJsonAsync<EngineerOnboardingResult>())!.Engineer;
    }

    /// <summary>
    /// Upper-case hex SHA-256 of the UTF-8 text, the form in which the pairing code is stored.
    /// </summary>
    public static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    /// <summary>Pairs a new Hammer with a pairing code the administration app would have issued.</summary>
    public async Task<PairHammerResponse> PairHammerAsync()
    {
        // P followed by the first ten hex digits of a new Guid, upper-cased.
        var code = "P" + Guid.NewGuid().ToString("N")[..10].ToUpperInvariant();
        var now = DateTimeOffset.UtcNow;
        // The invitation goes straight into the trust store, valid for ten minutes, with the code
        // kept only as its hash.
        await Services.GetRequiredService<HammerTrustStore>().CreateInvitationAsync(
            new HammerPairingInvitation(Guid.NewGuid(), OrganizationId, DirectorId, Hash(code), now, now.AddMinutes(10), null));
        // The code is sent lower-cased and with a leading space. Its hash only matches the stored
        // one if the server trims and upper-cases it before hashing.
        var response = await CreateClient().PostAsJsonAsync("/api/v1/auth/pair-hammer",
            new PairHammerRequest(Guid.NewGuid(), " " + code.ToLowerInvariant(), "Dana's Hammer", "WS-01"));
        Assert.Equal(System.Net.HttpStatusCode.OK, response.StatusCode);
        return (await response.Content.ReadFromJsonAsync<PairHammerResponse>())!;
    }

    public static T ReadKeyFile<T>(string content) =>
        JsonSerializer.Deserialize<T>(WebEncoders.Base64UrlDecode(content[(content.IndexOf(':') + 1)..]))!;

    /// <summary>Creates a Spark key file and enrols with it as the Spark setup program would.</summary>
    public async Task<(CreateSparkResponse Created, EnrollSparkResponse Enrolled)> EnrolSparkAsync(HttpClient director)
    {
        var created = await (await director.PostAsJsonAsync("/api/v1/sparks/create", new CreateSparkRequest("Build Box #1", "https://anvil.acme.example:8443/setup")))
            .Content.ReadFromJsonAsync<CreateSparkResponse>();
        var key = ReadKeyFile<SparkKeyFileToken>(created!.KeyFileContent);
        // Enrolment runs on a client without the director's token, using only the invitation code
        // from the key file. Capabilities list git twice, in different case.
        var enrolled = await CreateClient().PostAsJsonAsync("/api/v1/sparks/enroll",
            new EnrollSparkRequest(key.InvitationCode, key.FriendlyName, "linux-x64", "build-01", ["git", "Git"], ["/srv/repos"]));
        return (created, (await enrolled.Content.ReadFromJsonAsync<EnrollSparkResponse>())!);
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // An IOException while deleting, such as from files still held open, is swallowed so
        // disposal itself does not fail.
        try { Directory.Delete(DataDirectory, recursive: true); } catch (IOException) { }
    }
}
