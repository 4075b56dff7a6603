/*
 * Checks that what setup leaves behind works end to end against a ProvisionedAnvil. The director
 * signs in to the recorded organization, and a spark key file written by the Anvil enrols through
 * the pinned certificate. SparkEnrollment.Parse and EnsureSameAnvil must also refuse bad key files
 * and a spark moving to another Anvil.
 */
using System.Buffers.Text;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Forge.Spark.Setup;
using TelraZo;

namespace Forge.Setup.Tests;

public sealed class SetupOutputTests(ProvisionedAnvil anvil) : IClassFixture<ProvisionedAnvil>
{
    [Fact]
    public async Task TheDirectorProvisionedBySetupSignsInToTheOrganizationItRecorded()
    {
        using var client = anvil.Client();
        var signedIn = await client.PostAsJsonAsync("/api/v1/auth/token", new TokenRequest(anvil.State.DirectorEmail, ProvisionedAnvil.Password));
        Assert.Equal(HttpStatusCode.OK, signedIn.StatusCode);
        var token = await signedIn.Content.ReadFromJsonAsync<TokenResponse>();

        // The ids are read straight from the JSON file on disk, so the check covers what setup
        // wrote rather than the in-memory state.
        using var state = JsonDocument.Parse(File.ReadAllText(Path.Combine(anvil.DataDirectory, "provisioning-state.json")));
        Assert.Equal((state.RootElement.GetProperty("organizationId").GetGuid(), state.RootElement.GetProperty("engineeringDirectorId").GetGuid()),
            (token!.OrganizationId, token.DirectorId));
    }

    [Fact]
    public async Task ASparkKeyFileWrittenByTheAnvilEnrolsTheMachineThroughThePinnedCertificate()
    {
        using var director = await anvil.DirectorAsync();
        var created = await (await director.PostAsJsonAsync("/api/v1/sparks/create", new CreateSparkRequest("Build Box #1", anvil.Address)))
            .Content.ReadFromJsonAsync<CreateSparkResponse>();
        var key = SparkEnrollment.Parse(created!.KeyFileContent);

        // A key naming another certificate reaches no Anvil.
        await Assert.ThrowsAsync<HttpRequestException>(() => SparkEnrollment.EnrollAsync(key with { CertificateSha256 = new string('0', 64) }));
        var enrolled = await SparkEnrollment.EnrollAsync(key);
        Assert.Equal((created.Spark.SparkId, anvil.State.OrganizationId), (enrolled.SparkId, enrolled.OrganizationId));
        Assert.False(string.IsNullOrEmpty(enrolled.Credential));
    }

    [Fact]
    public void AKeyFileThatIsExpiredNotHttpsOrNotASparkKeyIsRefusedAndASparkStaysWithItsAnvil()
    {
        var key = new SparkEnrollmentToken(2, "https://anvil.acme.example", Guid.NewGuid(), Guid.NewGuid(), "Build Box", "code", "", DateTimeOffset.UtcNow.AddHours(1));
        // Builds a key file as this test expects one to look: the prefix followed by base64url of
        // the token's JSON.
        static string File(SparkEnrollmentToken token) => "forge-spark:" + Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(token));

        Assert.Equal(key, SparkEnrollment.Parse(File(key)));
        // Each altered key must be refused: an expiry in the past, an http rather than https URL,
        // and a different prefix.
        Assert.Throws<InvalidDataException>(() => SparkEnrollment.Parse(File(key with { ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(-1) })));
        Assert.Throws<InvalidDataException>(() => SparkEnrollment.Parse(File(key with { AnvilUrl = "http://anvil.acme.example" })));
        Assert.Throws<InvalidDataException>(() => SparkEnrollment.Parse(File(key).Replace("forge-spark:", "forge-pair:")));

        // A spark with another id but the same organization and URL passes; the key's own spark id
        // under a different organization throws.
        SparkEnrollment.EnsureSameAnvil(new ExistingSparkIdentity(Guid.NewGuid(), key.OrganizationId, key.AnvilUrl), key);
        Assert.Throws<InvalidOperationException>(() => SparkEnrollment.EnsureSameAnvil(new ExistingSparkIdentity(key.SparkId, Guid.NewGuid(), key.AnvilUrl), key));
    }
}
