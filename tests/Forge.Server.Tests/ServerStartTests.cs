/*
 * Checks what the Anvil sets up on start and how its licence gate behaves. The first two tests use
 * the shared AnvilFactory, and the lockout test uses a separate factory whose grace period has
 * already ended.
 */
using System.Net;
using System.Net.Http.Json;
using Forge.Domain;
using Forge.EngineerRegistry.Abstractions;
using Forge.Licensing.Contracts;
using TelraZo;

namespace Forge.Server.Tests;

public sealed class ServerStartTests(AnvilFactory anvil) : IClassFixture<AnvilFactory>
{
    [Fact]
    public async Task ServerStartsAndProvisionsItsOrganizationDirectorAndSentinel()
    {
        // The liveness probe needs no token; the director then sees the provisioned organization
        // and, among the engineers, the sentinel's engineer marked built in.
        Assert.Equal(HttpStatusCode.OK, (await anvil.CreateClient().GetAsync("/health/live")).StatusCode);
        var director = await anvil.DirectorAsync();
        var organization = await director.GetFromJsonAsync<Organization>("/api/v1/organization");
        Assert.Equal(("Acme Widget Works", "AWW"), (organization!.Name, organization.ShortName));
        var sentinel = await director.GetFromJsonAsync<SentinelConfiguration>("/api/v1/sentinel");
        var engineers = await director.GetFromJsonAsync<List<EngineerProfile>>("/api/v1/engineers");
        Assert.Contains(engineers!, engineer => engineer.EngineerId == sentinel!.EngineerId && engineer.IsBuiltIn);
        // The database file must exist in the factory's data directory.
        Assert.True(File.Exists(Path.Combine(anvil.DataDirectory, "telrazo.db")));
    }

    [Fact]
    public async Task DirectorSignsInWithTheProvisionedPasswordOnlyAndTheTokenOpensDirectorEndpoints()
    {
        // Only the provisioned password signs in, and the token carries the provisioned director
        // and organization ids.
        Assert.Equal(HttpStatusCode.Unauthorized, (await anvil.SignInAsync("not the password")).StatusCode);
        var signedIn = await anvil.SignInAsync(AnvilFactory.Password);
        var token = await signedIn.Content.ReadFromJsonAsync<TokenResponse>();
        Assert.Equal((AnvilFactory.DirectorId, AnvilFactory.OrganizationId), (token!.DirectorId, token.OrganizationId));

        // Without a bearer token the organization endpoint answers 401; with the director's token
        // it answers 200.
        Assert.Equal(HttpStatusCode.Unauthorized, (await anvil.CreateClient().GetAsync("/api/v1/organization")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await (await anvil.DirectorAsync()).GetAsync("/api/v1/organization")).StatusCode);
    }

    [Fact]
    public async Task AfterTheGracePeriodMutationsAreLockedButLicenceAndSignInPass()
    {
        // The grace period ended a minute ago; the using declaration disposes this extra factory
        // when the test ends.
        using var locked = new AnvilFactory().WithGraceEndingAt(DateTimeOffset.UtcNow.AddMinutes(-1));
        var director = await locked.DirectorAsync();
        var status = await director.GetFromJsonAsync<AnvilLicenseStatusResponse>("/api/v1/license");
        Assert.False(status!.OperationAllowed);

        var mutation = await director.PostAsJsonAsync("/api/v1/customers", new CreateCustomerRequest("Globex", "ap@globex.example", false));
        // Once locked, mutations answer 423, and so does a spark download for random ids, so the
        // lock is expected to answer before any not-found for the unknown ids.
        Assert.Equal(HttpStatusCode.Locked, mutation.StatusCode);
        var download = await locked.CreateClient().GetAsync($"/api/v1/spark/products/{Guid.NewGuid()}/attachments/{Guid.NewGuid()}/content");
        Assert.Equal(HttpStatusCode.Locked, download.StatusCode);
        // The refusing licence server leaves no credential to redeem with: a 400, not the 423.
        var redeem = await director.PostAsJsonAsync("/api/v1/license/redeem", new RedeemLocalCouponRequest("FREE-FOREVER"));
        Assert.Equal(HttpStatusCode.BadRequest, redeem.StatusCode);
        // Sign-in still passes while mutations are locked.
        Assert.Equal(HttpStatusCode.OK, (await locked.SignInAsync(AnvilFactory.Password)).StatusCode);
    }
}
