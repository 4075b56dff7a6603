using Forge.EngineerRegistry.Abstractions;
using Forge.Registries.Sqlite;
using Microsoft.Data.Sqlite;

namespace Forge.Tests.Registries;

/// <summary>
/// The stores are used without InitializeAsync, as the desktop's per-user mode does.
/// </summary>
public sealed class AccessStoreTests : IDisposable
{
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"forge-access-{Guid.NewGuid():N}.db");
    private readonly Guid _organizationId = Guid.NewGuid();
    private readonly DateTimeOffset _now = DateTimeOffset.UtcNow;
    private string ConnectionString => $"Data Source={_path};Cache=Shared;Foreign Keys=True";

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        File.Delete(_path);
    }

    [Fact]
    public async Task PairingCodesWorkOnceBeforeExpiryAndRevokedHammersNoLongerValidate()
    {
        var trust = new HammerTrustStore(ConnectionString);
        var directorId = Guid.NewGuid();
        await trust.CreateInvitationAsync(new HammerPairingInvitation(Guid.NewGuid(), _organizationId, directorId, "CODE-1", _now, _now.AddMinutes(10), null));
        await trust.CreateInvitationAsync(new HammerPairingInvitation(Guid.NewGuid(), _organizationId, directorId, "CODE-2", _now, _now.AddMinutes(10), null));

        var consumed = await trust.ConsumeInvitationAsync("CODE-1", _now);
        Assert.Equal((directorId, _now), (consumed!.DirectorId, consumed.UsedAt));
        Assert.Null(await trust.ConsumeInvitationAsync("CODE-1", _now));
        Assert.Null(await trust.ConsumeInvitationAsync("CODE-2", _now.AddMinutes(11)));
        Assert.NotNull(await trust.ConsumeInvitationAsync("CODE-2", _now));

        var hammer = new TrustedHammer(Guid.NewGuid(), _organizationId, directorId, "Desk", "WS-01", _now, null, false);
        await trust.TrustAsync(hammer, "CREDENTIAL");
        Assert.Null(await trust.ValidateAsync(hammer.HammerId, "OTHER", _now));
        Assert.Equal(_now, (await trust.ValidateAsync(hammer.HammerId, "CREDENTIAL", _now))!.LastConnectedAt);

        Assert.False(await trust.RevokeAsync(hammer.HammerId, Guid.NewGuid()));
        Assert.True(await trust.RevokeAsync(hammer.HammerId, _organizationId));
        Assert.False(await trust.RevokeAsync(hammer.HammerId, _organizationId));
        Assert.True(Assert.Single(await trust.GetTrustedAsync(_organizationId)).Revoked);
        Assert.True((await trust.FindAsync(hammer.HammerId))!.Revoked);
        Assert.Null(await trust.ValidateAsync(hammer.HammerId, "CREDENTIAL", _now));
    }

    [Fact]
    public async Task UserGrantsInvitationsAndSessionsFollowTheStoredAccount()
    {
        var users = new AnvilUserAccessStore(ConnectionString);
        var (first, second, hammerId) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        var user = new AnvilUserAccount(Guid.NewGuid(), _organizationId, "Grace", "grace@example.com", "EngineeringDirector", true, _now);
        await users.UpsertUserAsync(user, [first, first, second]);
        await users.UpsertUserAsync(user, [second]);

        Assert.Equal([second], await users.GetEngineerGrantsAsync(user.UserId));
        Assert.Equal((false, true), (await users.CanAccessEngineerAsync(user.UserId, first), await users.CanAccessEngineerAsync(user.UserId, second)));
        Assert.Equal(user, Assert.Single(await users.GetUsersAsync(_organizationId)));

        await users.CreateInvitationAsync(new AnvilUserInvitation(Guid.NewGuid(), _organizationId, user.UserId, "INVITE", _now, _now.AddHours(24)));
        Assert.Equal(user.UserId, (await users.ConsumeInvitationAsync("INVITE", _now))!.UserId);
        Assert.Null(await users.ConsumeInvitationAsync("INVITE", _now));

        await users.ActivateAsync(new AnvilUserCredential(user.UserId, hammerId, _organizationId, "USER-CREDENTIAL", _now, _now, false));
        Assert.Equal(user, await users.ValidateAsync(user.UserId, hammerId, "USER-CREDENTIAL", _now));
        Assert.Null(await users.ValidateAsync(user.UserId, Guid.NewGuid(), "USER-CREDENTIAL", _now));
        Assert.True(await users.IsSessionAuthorizedAsync(user.UserId, hammerId, _organizationId, "EngineeringDirector"));
        Assert.False(await users.IsSessionAuthorizedAsync(user.UserId, hammerId, _organizationId, "Administrator"));

        await users.UpsertUserAsync(user with { Enabled = false }, [second]);
        Assert.False(await users.IsSessionAuthorizedAsync(user.UserId, hammerId, _organizationId, "EngineeringDirector"));
        Assert.Null(await users.ValidateAsync(user.UserId, hammerId, "USER-CREDENTIAL", _now));
        Assert.False(await users.CanAccessEngineerAsync(user.UserId, second));
    }

    [Fact]
    public async Task SentinelConfigurationIsAbsentUntilSavedAndThenRoundTrips()
    {
        var sentinel = new SqliteSentinelConfigurationStore(ConnectionString);
        Assert.Null(await sentinel.GetAsync(_organizationId));

        var configuration = new SentinelConfiguration(_organizationId, Guid.NewGuid(), SentinelOperatingMode.Disabled,
            [new SentinelMonitoringPolicy(Guid.NewGuid(), "Spark heartbeat", null, "All enrolled Sparks", "SparkHeartbeat", 5, "Healthy", "", true)],
            ["admin@example.com"], true, _now, "provisioning");
        await sentinel.SaveAsync(configuration);
        await sentinel.SaveAsync(configuration with { Mode = SentinelOperatingMode.Enabled });

        var stored = await sentinel.GetAsync(_organizationId);
        Assert.Equal((SentinelOperatingMode.Enabled, "admin@example.com"), (stored!.Mode, stored.AlertRecipients.Single()));
        Assert.Equal(configuration.Policies.Single(), stored.Policies.Single());
    }
}
