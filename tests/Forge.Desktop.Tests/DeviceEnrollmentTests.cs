/*
 * Drives both device enrolment paths through one in-process Anvil. A Hammer pairing token is made
 * from the desktop's trust store and redeemed once over HTTP. A Spark key file is made from the
 * desktop's registry, parsed, and posted to the enrolment endpoint. The last assert reads the
 * registry after the HTTP enrolment, so the desktop side and the HTTP client work on the same
 * data.
 */
using System.Net;
using System.Net.Http.Json;
using Forge.NodeRegistry.Abstractions;
using Forge.Registries.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using TelraZo;

namespace Forge.Desktop.Tests;

public sealed class DeviceEnrollmentTests
{
    [Fact]
    public async Task TheServerPairsAHammerWithTheDesktopsTokenOnceAndEnrolsASparkWithItsKeyFile()
    {
        using var anvil = new Anvil();
        var client = anvil.CreateClient();
        using var desktop = anvil.Desktop();
        var expires = DateTimeOffset.UtcNow.AddHours(24);

        var pairing = await AnvilDeviceEnrollment.CreateHammerPairingTokenAsync(desktop.GetRequiredService<HammerTrustStore>(), Anvil.OrganizationId, Anvil.DirectorId,
            "https://anvil.acme.example", "AB12", expires);
        var code = Anvil.Read<HammerUserInvitationToken>(pairing).InvitationCode;
        // The code is lower-cased before it is posted, and it is still accepted, so pairing codes
        // match without regard to case.
        var pair = new PairHammerRequest(Guid.NewGuid(), code.ToLowerInvariant(), "Dana's Hammer", "WS-01");
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/v1/auth/pair-hammer", pair)).StatusCode);
        // Posting the same code again with a different HammerId is refused, so a pairing code is
        // spent by its first use.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/v1/auth/pair-hammer", pair with { HammerId = Guid.NewGuid() })).StatusCode);

        var registry = desktop.GetRequiredService<ISparkRegistry>();
        // The name has surrounding spaces and the URL has a trailing slash. The key file asserted
        // below holds "Build Box" and the URL without its slash, so key creation trims both.
        var (spark, keyFile) = await AnvilDeviceEnrollment.CreateSparkKeyAsync(registry, Anvil.OrganizationId, " Build Box ", "https://anvil.acme.example:8443/", "AB12", "tests", expires);
        var key = Forge.Spark.Setup.SparkEnrollment.Parse(keyFile);
        Assert.Equal(("https://anvil.acme.example:8443", spark.SparkId, "Build Box"), (key.AnvilUrl, key.SparkId, key.FriendlyName));
        var enrolment = await client.PostAsJsonAsync("/api/v1/sparks/enroll", new EnrollSparkRequest(key.InvitationCode, key.FriendlyName, "linux-x64", "build-01", ["git"], ["/srv/repos"]));
        var enrolled = await enrolment.Content.ReadFromJsonAsync<EnrollSparkResponse>();
        Assert.Equal((spark.SparkId, SparkEnrollmentState.Approved), (enrolled!.SparkId, enrolled.State));
        // The hostname the Spark reports at enrolment is written back into the registry that the
        // desktop reads.
        Assert.Equal("build-01", (await registry.GetSparkAsync(spark.SparkId))!.Hostname);
    }
}
