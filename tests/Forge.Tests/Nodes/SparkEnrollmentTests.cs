using Forge.NodeRegistry.Abstractions;
using Forge.NodeRegistry.Sqlite;
using Microsoft.Data.Sqlite;

namespace Forge.Tests.Nodes;

public sealed class SparkEnrollmentTests : IDisposable
{
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"forge-nodes-{Guid.NewGuid():N}.db");

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        File.Delete(_path);
    }

    [Fact]
    public async Task InvitationIsConsumedOnceAndTheSparkHeartbeatsOnlyWithItsCredentialUntilRevoked()
    {
        ISparkRegistry registry = new SqliteNodeRegistry($"Data Source={_path};Cache=Shared;Foreign Keys=True");
        await ((INodeRegistry)registry).InitializeAsync();
        var organizationId = Guid.NewGuid();
        var now = DateTimeOffset.UtcNow;
        SparkRegistration Spark(string name) => new(Guid.NewGuid(), organizationId, name, "Awaiting installation", "Not enrolled", [], [], SparkEnrollmentState.Pending, now, null, null, false);

        // As Anvil's /sparks/create and /sparks/enroll do: invitation and pending Spark, then enrolment.
        var invitation = await registry.CreateInvitationAsync(new(Guid.NewGuid(), organizationId, "code-hash", "director", now, now.AddHours(1)));
        var spark = Spark("Build box");
        await registry.UpsertPendingAsync(spark, string.Empty);
        Assert.Equal(invitation.InvitationId, (await registry.ConsumeInvitationAsync("code-hash", now.AddMinutes(1)))!.InvitationId);
        Assert.Null(await registry.ConsumeInvitationAsync("code-hash", now.AddMinutes(2)));

        var active = await registry.ActivateAsync(spark with { Platform = "Linux", Hostname = "build-1" }, "credential-hash");
        Assert.Equal(SparkEnrollmentState.Approved, active.State);
        Assert.True(await registry.RecordHeartbeatAsync(spark.SparkId, "credential-hash", now.AddMinutes(3)));
        Assert.False(await registry.RecordHeartbeatAsync(spark.SparkId, "other-hash", now.AddMinutes(3)));
        Assert.True((await registry.GetSparkAsync(spark.SparkId))!.IsOnline);

        // Approval applies to a Spark still pending only.
        Assert.Null(await registry.ApproveAsync(spark.SparkId, now));
        var pending = Spark("Test box");
        await registry.UpsertPendingAsync(pending, string.Empty);
        Assert.Equal(SparkEnrollmentState.Approved, (await registry.ApproveAsync(pending.SparkId, now))!.State);

        var revoked = await registry.RevokeAsync(spark.SparkId, "director", now.AddMinutes(4));
        Assert.Equal((SparkEnrollmentState.Revoked, false), (revoked!.State, revoked.IsOnline));
        Assert.False(await registry.RecordHeartbeatAsync(spark.SparkId, "credential-hash", now.AddMinutes(5)));
        Assert.Equal(now.AddMinutes(4), (await registry.RevokeAsync(spark.SparkId, "someone", now.AddMinutes(6)))!.RevokedAt);
        Assert.Equal(2, (await registry.GetSparksAsync(organizationId)).Count);

        // As Anvil's start after a restore does: every Spark revoked, with its heartbeat kept and a revocation time.
        await ((SqliteNodeRegistry)registry).RevokeAllSparksAsync(organizationId, now.AddMinutes(7));
        var sparks = await registry.GetSparksAsync(organizationId);
        Assert.All(sparks, item => Assert.Equal(SparkEnrollmentState.Revoked, item.State));
        Assert.Equal(now.AddMinutes(3), sparks.Single(item => item.SparkId == spark.SparkId).LastHeartbeatAt);
        Assert.Equal(now.AddMinutes(7), sparks.Single(item => item.SparkId == pending.SparkId).RevokedAt);
    }
}
