/*
 * Drives a Hammer client against the Anvil shared by the test collection. It covers pairing with a
 * token, redeeming user invitations with and without an existing device credential, refusing a
 * mismatched certificate pin, and taking an engineer from checkout through renewal, an engineering
 * session and check-in. Each step builds its own AnvilClient, so state passes between steps only
 * through the Anvil: the device credential, the invited user and the checkout record. The fixture
 * is shared across the collection, so each test creates its own engineer or user with fresh Guids.
 */
using System.Net.Http;
using Forge.Operations.Abstractions;

namespace Forge.Hammer.Tests;

[Collection(AnvilCollection.Name)]
public sealed class ConnectionTests(AnvilFixture anvil)
{
    [Fact]
    public async Task PairingThenAnInvitationLetsTheStoredCredentialsSignInAgain()
    {
        // The fixture's token is parsed as the window view model parses a pasted token, giving the
        // pairing record, including the certificate pin the client checks.
        var pairing = MainWindowViewModel.ParsePairingToken(await anvil.IssuePairingTokenAsync());
        using var device = new AnvilClient();
        // Pairing returns the device credential that the redemption and both sign-ins below reuse.
        var (paired, deviceCredential) = await device.PairAsync(pairing, Guid.NewGuid(), "Test Hammer");
        Assert.Equal(anvil.OrganizationId, paired.OrganizationId);

        var userId = Guid.NewGuid();
        var engineer = await anvil.AddEngineerAsync("Reese");
        // The paired device saves the user with the director role and links the new engineer. The
        // user Guid is chosen here so the sign-in below can check that it comes back as
        // DirectorId.
        await device.SaveAnvilUserAsync(userId, new UpsertAnvilUserRequest("Riley Reviewer", "riley@hammer.test", "EngineeringDirector", true, [engineer.EngineerId]));
        // The forge-user: text as pasted into the invitation box, line break included.
        var invitation = MainWindowViewModel.ParseUserInvitation((await device.CreateUserInvitationAsync(userId, anvil.Address)).FileContent + "\r\n");
        using var invited = new AnvilClient();
        // A fresh client redeems the invitation and passes the credential from pairing, so the
        // Anvil sees a Hammer it already trusts.
        var (_, replacement, user) = await invited.RedeemUserInvitationAsync(
            invitation.AnvilUrl, invitation.CertificateSha256, deviceCredential, invitation.InvitationCode, Guid.NewGuid(), "Test Hammer");
        // An already trusted Hammer keeps its device credential.
        Assert.Null(replacement);

        using var again = new AnvilClient();
        // The device credential plus the user returned by redemption are enough to sign in as the
        // saved user, with the saved role.
        var session = await again.SignInAsync(anvil.Address, deviceCredential, user);
        Assert.Equal(userId, session.DirectorId);
        Assert.Equal("EngineeringDirector", session.Role);
        Assert.Equal("Hammer Test Works", (await again.GetOrganizationAsync())!.Name);

        // Connecting again leaves the checkout of the earlier connection renewable and able to check in.
        var hammerId = Guid.NewGuid();
        // The checkout is taken on the first client. A second client then signs in with the same
        // credential and user before the first one renews.
        var checkout = (await again.CheckoutAsync(engineer.EngineerId, hammerId, "Test Hammer")).Checkout!;
        using var reconnected = new AnvilClient();
        await reconnected.SignInAsync(anvil.Address, deviceCredential, user);
        // The first client's renewal must still be approved after the second sign-in. Check-in
        // takes the renewed checkout, not the original one.
        var renewed = await again.RenewAsync(checkout, hammerId, "Test Hammer");
        Assert.True(renewed.Approved);
        await again.CheckInAsync(renewed.Checkout!, hammerId, "Test Hammer");
        // Status read through the second connection shows no checkout left after the first
        // client's check-in.
        Assert.Null((await reconnected.GetCheckoutStatusAsync(engineer.EngineerId)).Checkout);
    }

    [Fact]
    public async Task ANewHammerRedeemingAnInvitationReceivesItsDeviceCredential()
    {
        // Here an administrator session creates the user and the invitation, not a paired device,
        // and the user is linked to no engineers.
        using var administrator = await anvil.SignInAdministratorAsync();
        var userId = Guid.NewGuid();
        await administrator.SaveAnvilUserAsync(userId, new UpsertAnvilUserRequest("Nova Newcomer", "nova@hammer.test", "EngineeringDirector", true, []));
        var invitation = MainWindowViewModel.ParseUserInvitation((await administrator.CreateUserInvitationAsync(userId, anvil.Address)).FileContent);
        var hammerId = Guid.NewGuid();

        using var client = new AnvilClient();
        // Null as the existing device credential makes redemption return a replacement credential,
        // carrying the Hammer id sent here.
        var (_, replacement, user) = await client.RedeemUserInvitationAsync(
            invitation.AnvilUrl, invitation.CertificateSha256, null, invitation.InvitationCode, hammerId, "New Hammer");

        Assert.Equal(hammerId, replacement!.HammerId);
        using var again = new AnvilClient();
        // The issued credential alone lets a new client sign in as the invited user.
        Assert.Equal(userId, (await again.SignInAsync(anvil.Address, replacement, user)).DirectorId);
    }

    [Fact]
    public async Task AWrongCertificatePinIsRefused()
    {
        var pairing = MainWindowViewModel.ParsePairingToken(await anvil.IssuePairingTokenAsync());
        using var client = new AnvilClient();

        // Only the pin is changed in an otherwise valid pairing, so the HttpRequestException comes
        // from the pin check.
        await Assert.ThrowsAsync<HttpRequestException>(() =>
            client.PairAsync(pairing with { CertificateSha256 = new string('0', 64) }, Guid.NewGuid(), "Test Hammer"));
    }

    [Fact]
    public async Task ACheckoutRunsFromFloorToBilledCheckInAndHoldsTheEngineer()
    {
        var engineer = await anvil.AddEngineerAsync("Ada");
        using var client = await anvil.SignInAdministratorAsync();
        // The project's id is looked for in the floor listing and later used to start the session.
        var project = await client.CreateProjectAsync(new CreateProjectRequest(null, "Ledger", "Billing ledger", ProjectBillingModel.TimeAndMaterials, 120m, 0m, "USD", null, null));
        await client.CreateSparkAsync("Build Box", anvil.Address);

        // The floor: engineers with their checkout status, projects, Sparks and billing.
        Assert.Equal("Available", (await client.GetCheckoutStatusAsync(engineer.EngineerId)).Status);
        Assert.Contains(await client.GetProjectsAsync(), item => item.ProjectId == project.ProjectId);
        Assert.Contains(await client.GetSparksAsync(), spark => spark.Name == "Build Box");
        Assert.NotNull(await client.GetBillingAsync());

        var hammerId = Guid.NewGuid();
        // The first checkout from this Hammer id is approved.
        var checkout = await client.CheckoutAsync(engineer.EngineerId, hammerId, "Test Hammer");
        Assert.True(checkout.Approved);
        // A second checkout of the same engineer from another Hammer id is refused while the first
        // is held.
        var held = await client.CheckoutAsync(engineer.EngineerId, Guid.NewGuid(), "Other Hammer");
        Assert.False(held.Approved);
        Assert.NotNull((await client.GetCheckoutStatusAsync(engineer.EngineerId)).Checkout);

        // The session is tied to the approved checkout and the project.
        var session = await client.StartEngineeringSessionAsync(engineer.EngineerId, new StartEngineeringSessionRequest(checkout.Checkout!.CheckoutId, project.ProjectId, true));
        // Renewal during the session must still be approved. The renewed checkout is what check-in
        // receives later.
        var renewed = await client.RenewAsync(checkout.Checkout, hammerId, "Test Hammer");
        Assert.True(renewed.Approved);
        // Completing the session yields a billing record keyed by the session id, which must then
        // appear in the billing list.
        var completion = await client.CompleteEngineeringSessionAsync(session, 30, 1000, 200, 0.5m, "Test session");
        Assert.Equal(session.SessionId, completion.Billing.SessionId);
        await client.CheckInAsync(renewed.Checkout!, hammerId, "Test Hammer");

        // After check-in the engineer holds no checkout.
        Assert.Null((await client.GetCheckoutStatusAsync(engineer.EngineerId)).Checkout);
        Assert.Contains(await client.GetBillingAsync(), record => record.SessionId == session.SessionId);
    }
}
