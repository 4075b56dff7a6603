/*
 * Stores nodes, spark enrollment invitations and spark registrations in SQLite, opening a fresh
 * connection for every call from the stored connection string. InitializeAsync creates the three
 * tables and their indexes, so it has to run before any other method touches the database. Nodes
 * are kept column by column and upserted by engineer. A spark's full record lives as JSON in
 * spark_json, with its state, credential hash and updated_at copied into columns so SQL can filter
 * and sort without parsing JSON. Several spark changes read the record through GetSparkAsync,
 * build a changed copy with a with-expression, then write the columns and the new JSON back
 * together.
 */
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using Forge.Domain;
using Forge.NodeRegistry.Abstractions;
using Microsoft.Data.Sqlite;

namespace Forge.NodeRegistry.Sqlite;

/// <summary>
/// Serves both the node and the spark registry interfaces over one database. No connection is held
/// between calls, so each method sees whatever earlier calls have committed.
/// </summary>
public sealed class SqliteNodeRegistry : INodeRegistry, ISparkRegistry
{
    /// <summary>
    /// The only state of the instance; every method builds its own SqliteConnection from it and
    /// disposes it before returning.
    /// </summary>
    private readonly string connectionString;
    public SqliteNodeRegistry(string connectionString)
    {
        this.connectionString = connectionString;
    }

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = new SqliteConnection(connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        var command = connection.CreateCommand();
        // Each statement uses IF NOT EXISTS, so calling this again on an existing database leaves
        // tables and data alone. The unique index on engineer_id is what the node upsert's ON
        // CONFLICT(engineer_id) relies on, and the composite sparks index matches GetSparksAsync's
        // filter by organization and newest-first order.
        command.CommandText = """
CREATE TABLE IF NOT EXISTS nodes (
    node_id TEXT PRIMARY KEY,
    organization_id TEXT NOT NULL,
    engineer_id TEXT NOT NULL,
    node_name TEXT NOT NULL,
    platform TEXT NOT NULL,
    repositories_json TEXT NOT NULL,
    capabilities_json TEXT NOT NULL,
    last_heartbeat_at TEXT NOT NULL,
    is_online INTEGER NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_nodes_organization_id ON nodes(organization_id);
CREATE UNIQUE INDEX IF NOT EXISTS ux_nodes_engineer_id ON nodes(engineer_id);
CREATE TABLE IF NOT EXISTS spark_enrollment_invitations (
    invitation_id TEXT PRIMARY KEY,
    organization_id TEXT NOT NULL,
    code_sha256 TEXT NOT NULL UNIQUE,
    created_by TEXT NOT NULL,
    created_at TEXT NOT NULL,
    expires_at TEXT NOT NULL,
    used_at TEXT NULL
);
CREATE TABLE IF NOT EXISTS sparks (
    spark_id TEXT PRIMARY KEY,
    organization_id TEXT NOT NULL,
    state INTEGER NOT NULL,
    credential_sha256 TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    spark_json TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_sparks_organization ON sparks(organization_id, state, updated_at DESC);
""";
        // Microsoft.Data.Sqlite runs every statement in the CommandText one after another, so this
        // single call creates all tables and indexes.
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns every node across all organizations, sorted by node_name, or an empty list when the
    /// table has no rows.
    /// </summary>
    public async Task<IReadOnlyList<NodeRegistration>> GetNodesAsync(CancellationToken cancellationToken = default)
    {
        var nodes = new List<NodeRegistration>();
        await using var connection = new SqliteConnection(connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        var command = connection.CreateCommand();
        command.CommandText = "SELECT node_id, organization_id, engineer_id, node_name, platform, repositories_json, capabilities_json, last_heartbeat_at, is_online FROM nodes ORDER BY node_name;";
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Ids are stored as GUID text and parsed back. A JSON column holding the literal null
            // deserializes to null and becomes an empty array. The heartbeat text was written in
            // the round-trip "O" format, which the invariant-culture parse reads back with its
            // offset. is_online was written as 0 or 1 and is read as a boolean.
            nodes.Add(new NodeRegistration(
                Guid.Parse(reader.GetString(0)),
                Guid.Parse(reader.GetString(1)),
                Guid.Parse(reader.GetString(2)),
                reader.GetString(3),
                reader.GetString(4),
                JsonSerializer.Deserialize<string[]>(reader.GetString(5)) ?? Array.Empty<string>(),
                JsonSerializer.Deserialize<string[]>(reader.GetString(6)) ?? Array.Empty<string>(),
                DateTimeOffset.Parse(reader.GetString(7), CultureInfo.InvariantCulture),
                reader.GetBoolean(8)));
        }
        return nodes;
    }

    /// <summary>
    /// Keeps one row per engineer: a second registration for the same engineer_id overwrites every
    /// other column, node_id included, instead of adding a row.
    /// </summary>
    public async Task UpsertAsync(NodeRegistration node, CancellationToken cancellationToken = default)
    {
        await using var connection = new SqliteConnection(connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        var command = connection.CreateCommand();
        // Only an engineer_id clash is turned into an update. A new engineer whose node_id already
        // belongs to another engineer's row still breaks the node_id primary key, and SQLite
        // raises a constraint error.
        command.CommandText = """
INSERT INTO nodes (node_id, organization_id, engineer_id, node_name, platform, repositories_json, capabilities_json, last_heartbeat_at, is_online)
VALUES ($nodeId, $organizationId, $engineerId, $nodeName, $platform, $repositories, $capabilities, $lastHeartbeat, $isOnline)
ON CONFLICT(engineer_id) DO UPDATE SET
    node_id = excluded.node_id,
    organization_id = excluded.organization_id,
    node_name = excluded.node_name,
    platform = excluded.platform,
    repositories_json = excluded.repositories_json,
    capabilities_json = excluded.capabilities_json,
    last_heartbeat_at = excluded.last_heartbeat_at,
    is_online = excluded.is_online;
""";
        command.Parameters.AddWithValue("$nodeId", node.NodeId.ToString());
        command.Parameters.AddWithValue("$organizationId", node.OrganizationId.ToString());
        command.Parameters.AddWithValue("$engineerId", node.EngineerId.ToString());
        command.Parameters.AddWithValue("$nodeName", node.NodeName);
        command.Parameters.AddWithValue("$platform", node.Platform);
        // Repositories and capabilities are stored as JSON arrays, the same shape GetNodesAsync
        // deserializes as string arrays.
        command.Parameters.AddWithValue("$repositories", JsonSerializer.Serialize(node.Repositories));
        command.Parameters.AddWithValue("$capabilities", JsonSerializer.Serialize(node.Capabilities));
        command.Parameters.AddWithValue("$lastHeartbeat", node.LastHeartbeatAt.ToString("O"));
        // SQLite has no boolean type, so the flag is stored as 1 or 0 to match the INTEGER column.
        command.Parameters.AddWithValue("$isOnline", node.IsOnline ? 1 : 0);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Stores only the hash of the invitation code, never the code itself, and returns the same
    /// object it was given. A second invitation with the same hash breaks the UNIQUE constraint on
    /// code_sha256 and fails.
    /// </summary>
    public async Task<SparkEnrollmentInvitation> CreateInvitationAsync(SparkEnrollmentInvitation invitation, CancellationToken cancellationToken = default)
    {
        await using var connection = new SqliteConnection(connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        var command = connection.CreateCommand();
        command.CommandText = """
INSERT INTO spark_enrollment_invitations
    (invitation_id, organization_id, code_sha256, created_by, created_at, expires_at, used_at)
VALUES ($id, $organizationId, $hash, $createdBy, $createdAt, $expiresAt, NULL);
""";
        // The "D" format writes the hyphenated GUID text that the lookups here compare against and
        // Guid.Parse reads back.
        command.Parameters.AddWithValue("$id", invitation.InvitationId.ToString("D"));
        command.Parameters.AddWithValue("$organizationId", invitation.OrganizationId.ToString("D"));
        command.Parameters.AddWithValue("$hash", invitation.CodeSha256);
        command.Parameters.AddWithValue("$createdBy", invitation.CreatedBy);
        command.Parameters.AddWithValue("$createdAt", invitation.CreatedAt.ToString("O"));
        command.Parameters.AddWithValue("$expiresAt", invitation.ExpiresAt.ToString("O"));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        return invitation;
    }

    /// <summary>
    /// Turns a code hash into a one-time enrollment: it finds an unexpired, unused invitation and
    /// marks it used, returning null when none matches or when another caller marked it first. The
    /// select and update share one transaction, and leaving without CommitAsync disposes the
    /// transaction and rolls back, so every null path leaves the row unchanged.
    /// </summary>
    public async Task<SparkEnrollmentInvitation?> ConsumeInvitationAsync(string codeSha256, DateTimeOffset usedAt, CancellationToken cancellationToken = default)
    {
        await using var connection = new SqliteConnection(connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        var select = connection.CreateCommand();
        select.Transaction = transaction;
        // All three conditions must hold. An expired invitation, one that was already used, or an
        // unknown hash all produce no row and so a null result.
        select.CommandText = "SELECT invitation_id, organization_id, created_by, created_at, expires_at, used_at FROM spark_enrollment_invitations WHERE code_sha256 = $hash AND expires_at > $now AND used_at IS NULL;";
        select.Parameters.AddWithValue("$hash", codeSha256);
        // usedAt doubles as the current time for the expiry check; both sides of the comparison
        // are text in the "O" format.
        select.Parameters.AddWithValue("$now", usedAt.ToString("O"));
        SparkEnrollmentInvitation? invitation = null;
        await using (var reader = await select.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
            if (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                invitation = new SparkEnrollmentInvitation(Guid.Parse(reader.GetString(0)), Guid.Parse(reader.GetString(1)), codeSha256, reader.GetString(2), DateTimeOffset.Parse(reader.GetString(3)), DateTimeOffset.Parse(reader.GetString(4)), reader.IsDBNull(5) ? usedAt : DateTimeOffset.Parse(reader.GetString(5)));
        if (invitation is null) return null;
        var update = connection.CreateCommand();
        update.Transaction = transaction;
        // The repeated used_at IS NULL guard makes the update count decide the race. If two
        // callers consume the same code, the first update changes 1 row and commits, and the
        // second changes 0 rows and returns null.
        update.CommandText = "UPDATE spark_enrollment_invitations SET used_at = $usedAt WHERE invitation_id = $id AND used_at IS NULL;";
        update.Parameters.AddWithValue("$usedAt", usedAt.ToString("O"));
        update.Parameters.AddWithValue("$id", invitation.InvitationId.ToString("D"));
        if (await update.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1) return null;
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return invitation;
    }

    /// <summary>
    /// Inserts a brand-new spark row with the state the caller put on the record. A plain INSERT is
    /// used, so an existing spark_id breaks the primary key and raises an error instead of
    /// overwriting the row.
    /// </summary>
    public async Task UpsertPendingAsync(SparkRegistration spark, string credentialSha256, CancellationToken cancellationToken = default)
    {
        await using var connection = new SqliteConnection(connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        var command = connection.CreateCommand();
        command.CommandText = """
INSERT INTO sparks (spark_id, organization_id, state, credential_sha256, updated_at, spark_json)
VALUES ($id, $organizationId, $state, $credential, $updatedAt, $json);
""";
        command.Parameters.AddWithValue("$id", spark.SparkId.ToString("D"));
        command.Parameters.AddWithValue("$organizationId", spark.OrganizationId.ToString("D"));
        command.Parameters.AddWithValue("$state", (int)spark.State);
        command.Parameters.AddWithValue("$credential", credentialSha256);
        // A new record's updated_at starts at its creation time, which places it by age in
        // GetSparksAsync's newest-first order.
        command.Parameters.AddWithValue("$updatedAt", spark.CreatedAt.ToString("O"));
        command.Parameters.AddWithValue("$json", JsonSerializer.Serialize(spark));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes the spark as approved, with a fresh credential hash, whether or not a row already
    /// exists. It keeps an existing ApprovedAt or stamps the current UTC time, and clears any
    /// revocation, so a revoked spark can be brought back this way.
    /// </summary>
    public async Task<SparkRegistration> ActivateAsync(SparkRegistration spark, string credentialSha256, CancellationToken cancellationToken = default)
    {
        var active = spark with { State = SparkEnrollmentState.Approved, ApprovedAt = spark.ApprovedAt ?? DateTimeOffset.UtcNow, RevokedAt = null, RevokedBy = null };
        await using var connection = new SqliteConnection(connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        var command = connection.CreateCommand();
        // On conflict, organization_id is left out of the update, so an existing row keeps its
        // organization column even if the record's JSON names another.
        command.CommandText = """
INSERT INTO sparks (spark_id, organization_id, state, credential_sha256, updated_at, spark_json)
VALUES ($id, $organizationId, $state, $credential, $updatedAt, $json)
ON CONFLICT(spark_id) DO UPDATE SET
    state = excluded.state,
    credential_sha256 = excluded.credential_sha256,
    updated_at = excluded.updated_at,
    spark_json = excluded.spark_json;
""";
        command.Parameters.AddWithValue("$id", active.SparkId.ToString("D"));
        command.Parameters.AddWithValue("$organizationId", active.OrganizationId.ToString("D"));
        command.Parameters.AddWithValue("$state", (int)active.State);
        command.Parameters.AddWithValue("$credential", credentialSha256);
        // updated_at is set to the time of the write, not ApprovedAt, so a reactivated spark moves
        // to the top of GetSparksAsync.
        command.Parameters.AddWithValue("$updatedAt", DateTimeOffset.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("$json", JsonSerializer.Serialize(active));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        return active;
    }

    /// <summary>
    /// Returns the organization's sparks newest first by updated_at, which the "O" text format
    /// keeps in time order as long as the stored values share the same offset.
    /// </summary>
    public async Task<IReadOnlyList<SparkRegistration>> GetSparksAsync(Guid organizationId, CancellationToken cancellationToken = default)
    {
        var values = new List<SparkRegistration>();
        await using var connection = new SqliteConnection(connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        var command = connection.CreateCommand();
        command.CommandText = "SELECT spark_json FROM sparks WHERE organization_id = $organizationId ORDER BY updated_at DESC;";
        command.Parameters.AddWithValue("$organizationId", organizationId.ToString("D"));
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            values.Add(JsonSerializer.Deserialize<SparkRegistration>(reader.GetString(0))!);
        return values;
    }

    /// <summary>
    /// ExecuteScalarAsync gives the first column of the first row, or null when no row matches, so
    /// an unknown id yields null instead of an exception.
    /// </summary>
    public async Task<SparkRegistration?> GetSparkAsync(Guid sparkId, CancellationToken cancellationToken = default)
    {
        await using var connection = new SqliteConnection(connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        var command = connection.CreateCommand();
        command.CommandText = "SELECT spark_json FROM sparks WHERE spark_id = $id;";
        command.Parameters.AddWithValue("$id", sparkId.ToString("D"));
        return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is string json
            ? JsonSerializer.Deserialize<SparkRegistration>(json)
            : null;
    }

    /// <summary>
    /// Moves a spark from Pending to Approved and returns the approved record. It returns null when
    /// the spark is missing, is not pending, or changed state between the read and the write.
    /// </summary>
    public async Task<SparkRegistration?> ApproveAsync(Guid sparkId, DateTimeOffset approvedAt, CancellationToken cancellationToken = default)
    {
        var current = await GetSparkAsync(sparkId, cancellationToken).ConfigureAwait(false);
        if (current is null || current.State != SparkEnrollmentState.Pending) return null;
        var approved = current with { State = SparkEnrollmentState.Approved, ApprovedAt = approvedAt };
        await using var connection = new SqliteConnection(connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        var command = connection.CreateCommand();
        // The state = $pending guard repeats the check in SQL. If another caller approves or
        // revokes the spark after GetSparkAsync, the update changes 0 rows and the method returns
        // null instead of overwriting that change.
        command.CommandText = "UPDATE sparks SET state = $state, updated_at = $updatedAt, spark_json = $json WHERE spark_id = $id AND state = $pending;";
        command.Parameters.AddWithValue("$state", (int)approved.State);
        command.Parameters.AddWithValue("$updatedAt", approvedAt.ToString("O"));
        command.Parameters.AddWithValue("$json", JsonSerializer.Serialize(approved));
        command.Parameters.AddWithValue("$id", sparkId.ToString("D"));
        command.Parameters.AddWithValue("$pending", (int)SparkEnrollmentState.Pending);
        return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) == 1 ? approved : null;
    }

    /// <summary>
    /// Returns null for an unknown spark, and returns an already revoked spark unchanged without
    /// writing. Any other state becomes Revoked and offline, with who revoked it and when.
    /// </summary>
    public async Task<SparkRegistration?> RevokeAsync(Guid sparkId, string revokedBy, DateTimeOffset revokedAt, CancellationToken cancellationToken = default)
    {
        var current = await GetSparkAsync(sparkId, cancellationToken).ConfigureAwait(false);
        if (current is null || current.State == SparkEnrollmentState.Revoked) return current;
        var revoked = current with { State = SparkEnrollmentState.Revoked, IsOnline = false, RevokedAt = revokedAt, RevokedBy = revokedBy };
        await using var connection = new SqliteConnection(connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        var command = connection.CreateCommand();
        // The update has no state guard, so it revokes Pending and Approved sparks alike. The
        // credential column no longer holds the old hash, and the state check in
        // RecordHeartbeatAsync already rejects any revoked spark.
        command.CommandText = "UPDATE sparks SET state = $state, credential_sha256 = '', updated_at = $updatedAt, spark_json = $json WHERE spark_id = $id;";
        command.Parameters.AddWithValue("$state", (int)revoked.State);
        command.Parameters.AddWithValue("$updatedAt", revokedAt.ToString("O"));
        command.Parameters.AddWithValue("$json", JsonSerializer.Serialize(revoked));
        command.Parameters.AddWithValue("$id", sparkId.ToString("D"));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        return revoked;
    }

    /// <summary>
    /// Returns true only when the spark is approved and credentialSha256 matches the stored hash. A
    /// wrong credential does not stop the read or the copy, but the update then changes 0 rows and
    /// false comes back.
    /// </summary>
    public async Task<bool> RecordHeartbeatAsync(Guid sparkId, string credentialSha256, DateTimeOffset observedAt, CancellationToken cancellationToken = default)
    {
        var current = await GetSparkAsync(sparkId, cancellationToken).ConfigureAwait(false);
        if (current is null || current.State != SparkEnrollmentState.Approved) return false;
        // Only the JSON and updated_at change; the state and credential columns stay as they were.
        var updated = current with { LastHeartbeatAt = observedAt, IsOnline = true };
        await using var connection = new SqliteConnection(connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        var command = connection.CreateCommand();
        command.CommandText = "UPDATE sparks SET updated_at = $updatedAt, spark_json = $json WHERE spark_id = $id AND state = $approved AND credential_sha256 = $credential;";
        command.Parameters.AddWithValue("$updatedAt", observedAt.ToString("O"));
        command.Parameters.AddWithValue("$json", JsonSerializer.Serialize(updated));
        command.Parameters.AddWithValue("$id", sparkId.ToString("D"));
        command.Parameters.AddWithValue("$approved", (int)SparkEnrollmentState.Approved);
        command.Parameters.AddWithValue("$credential", credentialSha256);
        return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) == 1;
    }

    /// <summary>
    /// Replaces the runtime details a spark reports about itself and marks it online. Unknown or
    /// unapproved sparks are skipped silently. This method checks no credential and reports no
    /// result, so callers must check the sender before calling it.
    /// </summary>
    public async Task RefreshRuntimeAsync(Guid sparkId, SparkRuntimeAdvertisement advertisement, DateTimeOffset observedAt, CancellationToken cancellationToken = default)
    {
        var current = await GetSparkAsync(sparkId, cancellationToken).ConfigureAwait(false);
        if (current is null || current.State != SparkEnrollmentState.Approved) return;
        var updated = current with
        {
            Platform = advertisement.Platform,
            Hostname = advertisement.Hostname,
            Capabilities = advertisement.Capabilities,
            AllowedWorkingDirectories = advertisement.AllowedWorkingDirectories,
            AdvertisedAddresses = advertisement.AdvertisedAddresses,
            RuntimeVersion = advertisement.RuntimeVersion,
            AuthorityMode = advertisement.AuthorityMode,
            InstalledTools = advertisement.InstalledTools,
            LastHeartbeatAt = observedAt,
            IsOnline = true
        };
        await using var connection = new SqliteConnection(connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        var command = connection.CreateCommand();
        // The state = $approved guard means a spark revoked after the read is not brought back
        // online by this write.
        command.CommandText = "UPDATE sparks SET updated_at = $updatedAt, spark_json = $json WHERE spark_id = $id AND state = $approved;";
        command.Parameters.AddWithValue("$updatedAt", observedAt.ToString("O"));
        command.Parameters.AddWithValue("$json", JsonSerializer.Serialize(updated));
        command.Parameters.AddWithValue("$id", sparkId.ToString("D"));
        command.Parameters.AddWithValue("$approved", (int)SparkEnrollmentState.Approved);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Marks a spark offline in any state, revoked ones included, and moves updated_at to the time
    /// the disconnect was seen. An unknown id is ignored.
    /// </summary>
    public async Task RecordDisconnectedAsync(Guid sparkId, DateTimeOffset observedAt, CancellationToken cancellationToken = default)
    {
        var current = await GetSparkAsync(sparkId, cancellationToken).ConfigureAwait(false);
        if (current is null) return;
        var updated = current with { LastHeartbeatAt = observedAt, IsOnline = false };
        await using var connection = new SqliteConnection(connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        var command = connection.CreateCommand();
        command.CommandText = "UPDATE sparks SET updated_at = $updatedAt, spark_json = $json WHERE spark_id = $id;";
        command.Parameters.AddWithValue("$updatedAt", observedAt.ToString("O"));
        command.Parameters.AddWithValue("$json", JsonSerializer.Serialize(updated));
        command.Parameters.AddWithValue("$id", sparkId.ToString("D"));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Revokes every spark the organization has at the moment GetSparksAsync runs; sparks added
    /// while the loop runs are left alone.
    /// </summary>
    public async Task RevokeAllSparksAsync(Guid organizationId, DateTimeOffset revokedAt, CancellationToken cancellationToken = default)
    {
        // Each spark is updated on its own connection with no enclosing transaction. If one write
        // fails, the sparks before it stay revoked. Already revoked sparks are rewritten as well,
        // and their updated_at moves to revokedAt.
        foreach (var current in await GetSparksAsync(organizationId, cancellationToken).ConfigureAwait(false))
        {
            // RevokedAt keeps an earlier value and is otherwise set to revokedAt. RevokedBy is not
            // set here, because no actor is passed in; it keeps whatever it held before.
            var revoked = current with { State = SparkEnrollmentState.Revoked, IsOnline = false, RevokedAt = current.RevokedAt ?? revokedAt };
            await using var connection = new SqliteConnection(connectionString);
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            var command = connection.CreateCommand();
            command.CommandText = "UPDATE sparks SET state = $state, updated_at = $updatedAt, spark_json = $json WHERE spark_id = $id;";
            // The state column is always set to Revoked, so it matches the Revoked state inside
            // the JSON written alongside it.
            command.Parameters.AddWithValue("$state", (int)SparkEnrollmentState.Revoked);
            command.Parameters.AddWithValue("$updatedAt", revokedAt.ToString("O"));
            command.Parameters.AddWithValue("$json", JsonSerializer.Serialize(revoked));
            command.Parameters.AddWithValue("$id", current.SparkId.ToString("D"));
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
    }
}
