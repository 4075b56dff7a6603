/*
 * Single-statement calls go through ReadAsync or WriteAsync, while read-then-write operations open
 * a connection and a transaction so the read and the write commit together. The SqliteRows helpers
 * (QueryAsync, ExecuteAsync, ScalarAsync, Serialize, Deserialize) handle parameters and JSON.
 * Concurrency rests on counters kept by the rows themselves: an engineer's Version, a
 * configuration's revision, the numbering of rules revisions, and checkout leases compared with
 * the current time. The only state shared between calls is the flag recording that the schema has
 * run.
 */
using System.Security.Cryptography;
using System.Text;
using Forge.Domain;
using Forge.EngineerRegistry.Abstractions;
using Forge.OrganizationRegistry.Abstractions;
using Microsoft.Data.Sqlite;
using static Forge.Registries.Sqlite.SqliteRows;

namespace Forge.Registries.Sqlite;

/// <summary>
/// One store class behind every organization and engineer registry interface. Each row keeps the
/// full record as Web-default JSON beside the key columns used for filtering, ordering and the
/// compare-and-set checks. Every call opens and disposes its own connection; the schema is created
/// on the first open, so the tables exist even where InitializeAsync is never called.
/// </summary>
public sealed class SqlitePlatformRegistry : IRegistryInitializer, IOrganizationRegistry, IOrganizationConfigurationProvider, IEngineerRegistry, IEngineerCheckoutStore, IRulesOfEngagementStore, IKnowledgeInterviewStore, IWorkspaceDiscoveryStore, IEngineerArchiveStore, IReviewedRulesStore
{
    /// <summary>
    /// Each method opens a fresh connection from this string and disposes it before returning.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Volatile so that other threads see the flag once it is set. Two first calls racing may both
    /// run the schema, which is harmless because every statement uses IF NOT EXISTS.
    /// </summary>
    private volatile bool _schemaReady;

    /// <summary>
    /// The constructor does no I/O; the database is first touched on the first call.
    /// </summary>
    public SqlitePlatformRegistry(string connectionString) => _connectionString = connectionString;

    /// <summary>
    /// Opening and disposing a connection is enough here, because the first open creates the
    /// schema.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Ordered by the name column, which each upsert refreshes from the record.
    /// </summary>
    public Task<IReadOnlyList<Organization>> GetOrganizationsAsync(CancellationToken cancellationToken = default) =>
        ReadAsync<Organization>("SELECT organization_json FROM organizations ORDER BY name;", cancellationToken);

    /// <summary>
    /// Null when no row matches the id.
    /// </summary>
    public async Task<Organization?> GetOrganizationAsync(Guid organizationId, CancellationToken cancellationToken = default) =>
        (await ReadAsync<Organization>("SELECT organization_json FROM organizations WHERE organization_id = $id;", cancellationToken, ("$id", organizationId)).ConfigureAwait(false)).FirstOrDefault();

    /// <summary>
    /// Keyed on organization_id: a second upsert for the same id replaces the name and the JSON.
    /// </summary>
    public Task UpsertOrganizationAsync(Organization organization, CancellationToken cancellationToken = default) =>
        WriteAsync("""
INSERT INTO organizations (organization_id, name, organization_json) VALUES ($id, $name, $json)
ON CONFLICT(organization_id) DO UPDATE SET name = excluded.name, organization_json = excluded.organization_json;
""", cancellationToken, ("$id", organization.Id), ("$name", organization.Name), ("$json", Serialize(organization)));

    /// <summary>
    /// Null when the organization has never had a configuration saved.
    /// </summary>
    public async Task<OrganizationConfiguration?> GetAsync(Guid organizationId, CancellationToken cancellationToken = default) =>
        (await ReadAsync<OrganizationConfiguration>("SELECT configuration_json FROM organization_configurations WHERE organization_id = $id;", cancellationToken, ("$id", organizationId)).ConfigureAwait(false)).FirstOrDefault();

    /// <summary>
    /// The saved configuration always gets the stored revision plus one (1 for the first save),
    /// whatever revision the argument carries; the caller keeps the returned instance.
    /// </summary>
    public async Task<OrganizationConfiguration> SaveAsync(OrganizationConfiguration configuration, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        // organization_id is the primary key, so at most one row exists and MAX gives its
        // revision, or 0 when there is none. Convert.ToInt32 narrows the 64-bit value SQLite
        // returns.
        var current = Convert.ToInt32(await ScalarAsync(connection, transaction, "SELECT COALESCE(MAX(revision), 0) FROM organization_configurations WHERE organization_id = $id;", cancellationToken, ("$id", configuration.OrganizationId)).ConfigureAwait(false));
        // For example, a stored revision of 3 yields 4 even if the argument carried revision 9.
        var saved = configuration with { Revision = current + 1 };
        // The conflict clause replaces the single row in place, so earlier revisions are not kept.
        await ExecuteAsync(connection, transaction, """
INSERT INTO organization_configurations (organization_id, revision, configuration_json) VALUES ($id, $revision, $json)
ON CONFLICT(organization_id) DO UPDATE SET revision = excluded.revision, configuration_json = excluded.configuration_json;
""", cancellationToken, ("$id", saved.OrganizationId), ("$revision", saved.Revision), ("$json", Serialize(saved))).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return saved;
    }

    /// <summary>
    /// Every engineer of the organization, archived ones included; callers filter by state.
    /// </summary>
    public Task<IReadOnlyList<EngineerProfile>> GetEngineersAsync(Guid organizationId, CancellationToken cancellationToken = default) =>
        ReadAsync<EngineerProfile>("SELECT engineer_json FROM engineers WHERE organization_id = $id ORDER BY display_name;", cancellationToken, ("$id", organizationId));

    /// <summary>
    /// Null when no engineer has this id.
    /// </summary>
    public async Task<EngineerProfile?> GetEngineerAsync(Guid engineerId, CancellationToken cancellationToken = default) =>
        (await ReadAsync<EngineerProfile>("SELECT engineer_json FROM engineers WHERE engineer_id = $id;", cancellationToken, ("$id", engineerId)).ConfigureAwait(false)).FirstOrDefault();

    /// <summary>
    /// Stored as given: callers raise Version themselves when they change a profile.
    /// </summary>
    public async Task UpsertEngineerAsync(EngineerProfile engineer, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // No transaction is needed: the upsert is one statement.
        await UpsertEngineerAsync(connection, null, engineer, cancellationToken).ConfigureAwait(false);
    }

    public async Task<int> CountAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // Counts every engineer row, across all organizations and including archived ones.
        return Convert.ToInt32(await ScalarAsync(connection, null, "SELECT COUNT(*) FROM engineers;", cancellationToken).ConfigureAwait(false));
    }

    /// <summary>
    /// Archiving keeps the current state in PreArchiveState and restoring returns to it (Enabled
    /// when none was kept). The stored version must equal expectedVersion, the engineer must not
    /// already be in the requested state, and an engineer with an active checkout cannot be
    /// archived; each refusal throws InvalidOperationException. The version rises by one.
    /// </summary>
    public async Task<EngineerProfile> SetArchivedAsync(Guid engineerId, bool archived, int expectedVersion, string actor, CancellationToken ct = default)
    {
        await using var connection = await OpenAsync(ct).ConfigureAwait(false);
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(ct).ConfigureAwait(false);
        // ScalarAsync returns the first column of the first row; the pattern fails when no row
        // exists, which is reported as not found.
        var current = await ScalarAsync(connection, transaction, "SELECT engineer_json FROM engineers WHERE engineer_id = $id;", ct, ("$id", engineerId)).ConfigureAwait(false) is string json
            ? Deserialize<EngineerProfile>(json)
            : throw new InvalidOperationException("The engineer was not found.");
        // Compare-and-set: a profile changed since the caller read it (say stored version 5,
        // expected 4) is refused before any write.
        if (current.Version != expectedVersion) throw new InvalidOperationException("The engineer changed since it was read. Reload and try again.");
        // Refuses a request that would not change anything: archiving an already archived
        // engineer, or restoring one that is not archived.
        if (archived == (current.OperationalState == EngineerOperationalState.Archived))
            throw new InvalidOperationException(archived ? "The engineer is already archived." : "The engineer is not archived.");
        // Only archiving checks for a checkout, and it reads it inside the same transaction so the
        // check and the write stay together.
        if (archived && await ReadActiveCheckoutAsync(connection, transaction, engineerId, ct).ConfigureAwait(false) is not null)
            throw new InvalidOperationException("The engineer is checked out. Check the engineer in before archiving.");
        // Example: an Enabled engineer at version 4 becomes Archived, with PreArchiveState
        // Enabled, at version 5. Restoring returns it to Enabled with PreArchiveState null at
        // version 6.
        var changed = archived
            ? current with { OperationalState = EngineerOperationalState.Archived, PreArchiveState = current.OperationalState, Version = current.Version + 1 }
            : current with { OperationalState = current.PreArchiveState ?? EngineerOperationalState.Enabled, PreArchiveState = null, Version = current.Version + 1 };
        await UpsertEngineerAsync(connection, transaction, changed, ct).ConfigureAwait(false);
        // state_changed_by is a column only, not part of the JSON, and the upsert's conflict
        // update leaves it alone, so it is set separately here.
        await ExecuteAsync(connection, transaction, "UPDATE engineers SET state_changed_by = $actor WHERE engineer_id = $id;", ct, ("$actor", actor), ("$id", engineerId)).ConfigureAwait(false);
        await transaction.CommitAsync(ct).ConfigureAwait(false);
        return changed;
    }

    /// <summary>
    /// A checkout is active while it is not checked in and its lease has not expired.
    /// </summary>
    public async Task<EngineerCheckout?> GetActiveAsync(Guid engineerId, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // Null when no checkout is active, including when the latest lease has lapsed.
        return await ReadActiveCheckoutAsync(connection, null, engineerId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The insert carries its own NOT EXISTS test, so it is one atomic statement: of concurrent
    /// callers only one inserts a row, and the others read the active checkout back.
    /// </summary>
    public async Task<EngineerCheckoutDecision> TryCheckoutAsync(EngineerCheckoutRequest request, TimeSpan leaseDuration, CancellationToken cancellationToken = default)
    {
        // The same instant serves as the checkout time and as the point against which existing
        // leases are judged live.
        var now = DateTimeOffset.UtcNow;
        // Both the checkout and last-renewed timestamps start at now; a 30-minute lease taken at
        // 10:00 expires at 10:30.
        var checkout = new EngineerCheckout(Guid.NewGuid(), request.OrganizationId, request.EngineerId, request.EngineeringDirectorId,
            request.OwnerDisplayName, request.ClientId, request.ClientName, now, now, now + leaseDuration);
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // A checked-in checkout, or one whose lease_expires_at is not after now, does not block a
        // new one. The statement returns the number of rows inserted.
        var inserted = await ExecuteAsync(connection, null, """
INSERT INTO engineer_checkouts (checkout_id, organization_id, engineer_id, engineering_director_id, client_id, checked_out_at, lease_expires_at, checked_in_at, forced, checkout_json)
SELECT $id, $organizationId, $engineerId, $directorId, $clientId, $checkedOutAt, $leaseExpiresAt, NULL, 0, $json
WHERE NOT EXISTS (SELECT 1 FROM engineer_checkouts WHERE engineer_id = $engineerId AND checked_in_at IS NULL AND lease_expires_at > $checkedOutAt);
""", cancellationToken, ("$id", checkout.CheckoutId), ("$organizationId", checkout.OrganizationId), ("$engineerId", checkout.EngineerId),
            ("$directorId", checkout.EngineeringDirectorId), ("$clientId", checkout.ClientId), ("$checkedOutAt", now),
            ("$leaseExpiresAt", checkout.LeaseExpiresAt), ("$json", Serialize(checkout))).ConfigureAwait(false);
        // One row inserted means this caller won the checkout.
        if (inserted == 1) return new(true, checkout, "Approved", $"Checked out to {checkout.OwnerDisplayName} on {checkout.ClientName} until {checkout.LeaseExpiresAt:O}.");
        // The blocking checkout can end between the two statements, so the holder may be null, and
        // the reply then falls back to a generic message.
        var holder = await ReadActiveCheckoutAsync(connection, null, request.EngineerId, cancellationToken).ConfigureAwait(false);
        return new(false, null, "HeldByAnotherDirector", holder is null
            ? "The engineer is checked out by another director."
            : $"The engineer is checked out by {holder.OwnerDisplayName} on {holder.ClientName} until {holder.LeaseExpiresAt:O}.");
    }

    /// <summary>
    /// Only the holding director and client can renew, and only while the lease runs; a checkout
    /// that was checked in or whose lease lapsed gives Expired.
    /// </summary>
    public async Task<EngineerCheckoutDecision> RenewAsync(Guid checkoutId, Guid engineeringDirectorId, Guid clientId, TimeSpan leaseDuration, CancellationToken cancellationToken = default)
    {
        var now = DateTimeOffset.UtcNow;
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        // Inside a transaction, so the checkout cannot change between this read and the update
        // below. An unknown id and an ended checkout both return no row.
        var rows = await QueryAsync<EngineerCheckout>(connection, transaction, "SELECT checkout_json FROM engineer_checkouts WHERE checkout_id = $id AND checked_in_at IS NULL AND lease_expires_at > $now;", cancellationToken, ("$id", checkoutId), ("$now", now)).ConfigureAwait(false);
        if (rows.FirstOrDefault() is not { } current) return new(false, null, "Expired", "The checkout has ended. Check the engineer out again.");
        // The director and the client must both match; the same director on another client is
        // refused.
        if (current.EngineeringDirectorId != engineeringDirectorId || current.ClientId != clientId)
            return new(false, null, "HeldByAnotherDirector", $"The checkout is held by {current.OwnerDisplayName} on {current.ClientName}.");
        // The new lease runs from now, not from the old expiry: renewing a 30-minute lease at
        // 10:20 gives 10:50.
        var renewed = current with { LastRenewedAt = now, LeaseExpiresAt = now + leaseDuration };
        // lease_expires_at and the JSON are written together, so the column that queries filter on
        // agrees with the stored record.
        await ExecuteAsync(connection, transaction, "UPDATE engineer_checkouts SET lease_expires_at = $leaseExpiresAt, checkout_json = $json WHERE checkout_id = $id;", cancellationToken,
            ("$leaseExpiresAt", renewed.LeaseExpiresAt), ("$json", Serialize(renewed)), ("$id", checkoutId)).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return new(true, renewed, "Approved", $"Lease renewed until {renewed.LeaseExpiresAt:O}.");
    }

    /// <summary>
    /// The holder may close its own checkout even after the lease lapsed, which only stamps it.
    /// </summary>
    public async Task<bool> CheckInAsync(Guid checkoutId, Guid engineeringDirectorId, Guid clientId, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // Returns true only when exactly one row changed, so a second check-in of the same
        // checkout returns false. Only the columns change; checkout_json is not rewritten.
        return await ExecuteAsync(connection, null, "UPDATE engineer_checkouts SET checked_in_at = $now WHERE checkout_id = $id AND engineering_director_id = $directorId AND client_id = $clientId AND checked_in_at IS NULL;", cancellationToken,
            ("$now", DateTimeOffset.UtcNow), ("$id", checkoutId), ("$directorId", engineeringDirectorId), ("$clientId", clientId)).ConfigureAwait(false) == 1;
    }

    public async Task<bool> ForceCheckInAsync(Guid checkoutId, Guid engineeringDirectorId, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // Unlike CheckInAsync, the client is not matched and the lease is not checked; the row is
        // marked forced. It still changes only checkouts recorded under this director id.
        return await ExecuteAsync(connection, null, "UPDATE engineer_checkouts SET checked_in_at = $now, forced = 1 WHERE checkout_id = $id AND engineering_director_id = $directorId AND checked_in_at IS NULL;", cancellationToken,
            ("$now", DateTimeOffset.UtcNow), ("$id", checkoutId), ("$directorId", engineeringDirectorId)).ConfigureAwait(false) == 1;
    }

    /// <summary>
    /// Newest first and including ended and forced checkouts; limit defaults to 100.
    /// </summary>
    public Task<IReadOnlyList<EngineerCheckout>> GetCheckoutHistoryAsync(Guid engineerId, int limit = 100, CancellationToken cancellationToken = default) =>
        ReadAsync<EngineerCheckout>("SELECT checkout_json FROM engineer_checkouts WHERE engineer_id = $id ORDER BY checked_out_at DESC LIMIT $limit;", cancellationToken, ("$id", engineerId), ("$limit", limit));

    /// <summary>
    /// The highest revision, whatever its disposition; null when the engineer has none.
    /// </summary>
    public async Task<RulesOfEngagementRevision?> GetCurrentAsync(Guid engineerId, CancellationToken cancellationToken = default) =>
        (await ReadAsync<RulesOfEngagementRevision>("SELECT revision_json FROM rules_of_engagement WHERE engineer_id = $id ORDER BY revision DESC LIMIT 1;", cancellationToken, ("$id", engineerId)).ConfigureAwait(false)).FirstOrDefault();

    public Task<IReadOnlyList<RulesOfEngagementRevision>> GetHistoryAsync(Guid engineerId, CancellationToken cancellationToken = default) =>
        ReadAsync<RulesOfEngagementRevision>("SELECT revision_json FROM rules_of_engagement WHERE engineer_id = $id ORDER BY revision DESC;", cancellationToken, ("$id", engineerId));

    /// <summary>
    /// A new revision is numbered one past the highest stored one and is Promoted by the director
    /// who supplies it; RulesVerified still refuses unresolved content. Revisions stored without a
    /// disposition go through ReviewRulesAsync. The digest is lowercase hex SHA-256 of the UTF-8
    /// content.
    /// </summary>
    public async Task<RulesOfEngagementRevision> AppendAsync(Guid engineerId, string format, string content, string createdBy, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        // Computed inside the transaction: stored revisions 1 to 3 give 4, and none gives 1. The
        // composite primary key refuses a second row with the same number.
        var next = Convert.ToInt32(await ScalarAsync(connection, transaction, "SELECT COALESCE(MAX(revision), 0) + 1 FROM rules_of_engagement WHERE engineer_id = $id;", cancellationToken, ("$id", engineerId)).ConfigureAwait(false));
        // ToHexString returns uppercase, so ToLowerInvariant yields the 64-character lowercase
        // digest that ReviewRulesAsync compares against.
        var revision = new RulesOfEngagementRevision(engineerId, next, format, content,
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(content))).ToLowerInvariant(), DateTimeOffset.UtcNow, createdBy, KnowledgeDisposition.Promoted);
        // reviewed_by and reviewed_at stay NULL even though the revision is stored as Promoted.
        await ExecuteAsync(connection, transaction, """
INSERT INTO rules_of_engagement (engineer_id, revision, content_sha256, disposition, created_at, reviewed_by, reviewed_at, revision_json)
VALUES ($id, $revision, $hash, $disposition, $createdAt, NULL, NULL, $json);
""", cancellationToken, ("$id", engineerId), ("$revision", next), ("$hash", revision.ContentSha256), ("$disposition", revision.Disposition),
            ("$createdAt", revision.CreatedAt), ("$json", Serialize(revision))).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return revision;
    }

    /// <summary>
    /// Promotes the current revision in place, only when it is still the revision and digest the
    /// reviewer saw; otherwise throws InvalidOperationException and changes nothing.
    /// </summary>
    public async Task<RulesOfEngagementRevision> ReviewRulesAsync(Guid engineerId, int expectedRevision, string expectedHash, string actor, CancellationToken ct = default)
    {
        await using var connection = await OpenAsync(ct).ConfigureAwait(false);
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(ct).ConfigureAwait(false);
        // Only the latest revision can be reviewed; null means the engineer has none.
        var current = (await QueryAsync<RulesOfEngagementRevision>(connection, transaction, "SELECT revision_json FROM rules_of_engagement WHERE engineer_id = $id ORDER BY revision DESC LIMIT 1;", ct, ("$id", engineerId)).ConfigureAwait(false)).FirstOrDefault();
        // The digest comparison is ordinal, so an uppercase copy of the same hash does not match.
        if (current is null || current.Revision != expectedRevision || !string.Equals(current.ContentSha256, expectedHash, StringComparison.Ordinal))
            throw new InvalidOperationException("RULES_REVISION_CHANGED");
        var reviewed = current with { Disposition = KnowledgeDisposition.Promoted };
        // Reviewer and time go into columns only; the JSON is rewritten with the new disposition.
        await ExecuteAsync(connection, transaction, "UPDATE rules_of_engagement SET disposition = $disposition, reviewed_by = $actor, reviewed_at = $now, revision_json = $json WHERE engineer_id = $id AND revision = $revision;", ct,
            ("$disposition", reviewed.Disposition), ("$actor", actor), ("$now", DateTimeOffset.UtcNow), ("$json", Serialize(reviewed)), ("$id", engineerId), ("$revision", expectedRevision)).ConfigureAwait(false);
        await transaction.CommitAsync(ct).ConfigureAwait(false);
        return reviewed;
    }

    /// <summary>
    /// The current interview is the one with the highest version.
    /// </summary>
    async Task<KnowledgeInterview?> IKnowledgeInterviewStore.GetCurrentAsync(Guid engineerId, CancellationToken cancellationToken) =>
        (await ReadAsync<KnowledgeInterview>("SELECT interview_json FROM knowledge_interviews WHERE engineer_id = $id ORDER BY version DESC, completed_at DESC LIMIT 1;", cancellationToken, ("$id", engineerId)).ConfigureAwait(false)).FirstOrDefault();

    /// <summary>
    /// A repeated interview id is ignored, so a retried append stores it once.
    /// </summary>
    public Task AppendAsync(KnowledgeInterview interview, CancellationToken cancellationToken = default) =>
        WriteAsync("INSERT OR IGNORE INTO knowledge_interviews (interview_id, engineer_id, version, completed_at, interview_json) VALUES ($id, $engineerId, $version, $completedAt, $json);", cancellationToken,
            ("$id", interview.InterviewId), ("$engineerId", interview.EngineerId), ("$version", interview.Version), ("$completedAt", interview.CompletedAt), ("$json", Serialize(interview)));

    /// <summary>
    /// workspace_discovery is keyed on engineer_id, so there is at most one snapshot to return.
    /// </summary>
    async Task<WorkspaceDiscoverySnapshot?> IWorkspaceDiscoveryStore.GetCurrentAsync(Guid engineerId, CancellationToken cancellationToken) =>
        (await ReadAsync<WorkspaceDiscoverySnapshot>("SELECT snapshot_json FROM workspace_discovery WHERE engineer_id = $id;", cancellationToken, ("$id", engineerId)).ConfigureAwait(false)).FirstOrDefault();

    /// <summary>
    /// One snapshot per engineer: saving again replaces it.
    /// </summary>
    public Task SaveAsync(WorkspaceDiscoverySnapshot snapshot, CancellationToken cancellationToken = default) =>
        WriteAsync("""
INSERT INTO workspace_discovery (engineer_id, observed_at, snapshot_json) VALUES ($id, $observedAt, $json)
ON CONFLICT(engineer_id) DO UPDATE SET observed_at = excluded.observed_at, snapshot_json = excluded.snapshot_json;
""", cancellationToken, ("$id", snapshot.EngineerId), ("$observedAt", snapshot.ObservedAt), ("$json", Serialize(snapshot)));

    /// <summary>
    /// The transaction may be null for standalone upserts. The conflict update rewrites every key
    /// column, organization included, but leaves state_changed_by unchanged.
    /// </summary>
    private static Task UpsertEngineerAsync(SqliteConnection connection, SqliteTransaction? transaction, EngineerProfile engineer, CancellationToken cancellationToken) =>
        ExecuteAsync(connection, transaction, """
INSERT INTO engineers (engineer_id, organization_id, display_name, operational_state, version, engineer_json)
VALUES ($id, $organizationId, $displayName, $state, $version, $json)
ON CONFLICT(engineer_id) DO UPDATE SET
    organization_id = excluded.organization_id, display_name = excluded.display_name,
    operational_state = excluded.operational_state, version = excluded.version, engineer_json = excluded.engineer_json;
""", cancellationToken, ("$id", engineer.EngineerId), ("$organizationId", engineer.OrganizationId), ("$displayName", engineer.DisplayName),
            ("$state", engineer.OperationalState), ("$version", engineer.Version), ("$json", Serialize(engineer)));

    /// <summary>
    /// Takes the newest live checkout; now is taken at each call, so a lease ending this instant
    /// already counts as expired.
    /// </summary>
    private static async Task<EngineerCheckout?> ReadActiveCheckoutAsync(SqliteConnection connection, SqliteTransaction? transaction, Guid engineerId, CancellationToken cancellationToken) =>
        (await QueryAsync<EngineerCheckout>(connection, transaction, "SELECT checkout_json FROM engineer_checkouts WHERE engineer_id = $id AND checked_in_at IS NULL AND lease_expires_at > $now ORDER BY checked_out_at DESC LIMIT 1;", cancellationToken,
            ("$id", engineerId), ("$now", DateTimeOffset.UtcNow)).ConfigureAwait(false)).FirstOrDefault();

    /// <summary>
    /// The schema runs on this instance's first open, so the tables exist wherever the store is
    /// used first.
    /// </summary>
    private async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken)
    {
        // The schema is passed only while the flag is false, so later opens skip it.
        var connection = await SqliteRows.OpenAsync(_connectionString, _schemaReady ? null : Schema, cancellationToken).ConfigureAwait(false);
        // Set only after the open returns; if it throws, the flag stays false and the next call
        // runs the schema again.
        _schemaReady = true;
        return connection;
    }

    /// <summary>
    /// Ids and timestamps are TEXT columns. The indexes serve the per-organization engineer
    /// listing, the checkout lookup and history by engineer, and the latest-interview query. The
    /// composite key on rules_of_engagement allows each revision number once per engineer.
    /// </summary>
    private const string Schema = """
CREATE TABLE IF NOT EXISTS organizations (
    organization_id TEXT PRIMARY KEY,
    name TEXT NOT NULL,
    organization_json TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS organization_configurations (
    organization_id TEXT PRIMARY KEY,
    revision INTEGER NOT NULL,
    configuration_json TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS engineers (
    engineer_id TEXT PRIMARY KEY,
    organization_id TEXT NOT NULL,
    display_name TEXT NOT NULL,
    operational_state INTEGER NOT NULL,
    version INTEGER NOT NULL,
    state_changed_by TEXT NULL,
    engineer_json TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_engineers_organization ON engineers(organization_id, display_name);
CREATE TABLE IF NOT EXISTS engineer_checkouts (
    checkout_id TEXT PRIMARY KEY,
    organization_id TEXT NOT NULL,
    engineer_id TEXT NOT NULL,
    engineering_director_id TEXT NOT NULL,
    client_id TEXT NOT NULL,
    checked_out_at TEXT NOT NULL,
    lease_expires_at TEXT NOT NULL,
    checked_in_at TEXT NULL,
    forced INTEGER NOT NULL,
    checkout_json TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_checkouts_engineer ON engineer_checkouts(engineer_id, checked_out_at DESC);
CREATE TABLE IF NOT EXISTS rules_of_engagement (
    engineer_id TEXT NOT NULL,
    revision INTEGER NOT NULL,
    content_sha256 TEXT NOT NULL,
    disposition INTEGER NULL,
    created_at TEXT NOT NULL,
    reviewed_by TEXT NULL,
    reviewed_at TEXT NULL,
    revision_json TEXT NOT NULL,
    PRIMARY KEY (engineer_id, revision)
);
CREATE TABLE IF NOT EXISTS knowledge_interviews (
    interview_id TEXT PRIMARY KEY,
    engineer_id TEXT NOT NULL,
    version INTEGER NOT NULL,
    completed_at TEXT NOT NULL,
    interview_json TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_interviews_engineer ON knowledge_interviews(engineer_id, version DESC);
CREATE TABLE IF NOT EXISTS workspace_discovery (
    engineer_id TEXT PRIMARY KEY,
    observed_at TEXT NOT NULL,
    snapshot_json TEXT NOT NULL
);
""";

    /// <summary>
    /// Opens its own connection with no transaction; work that must read and then write opens a
    /// transaction itself instead.
    /// </summary>
    private async Task<IReadOnlyList<T>> ReadAsync<T>(string sql, CancellationToken cancellationToken, params (string Name, object? Value)[] parameters)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        return await QueryAsync<T>(connection, null, sql, cancellationToken, parameters).ConfigureAwait(false);
    }

    /// <summary>
    /// A single statement on a fresh connection; its affected-row count is discarded.
    /// </summary>
    private async Task WriteAsync(string sql, CancellationToken cancellationToken, params (string Name, object? Value)[] parameters)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await ExecuteAsync(connection, null, sql, cancellationToken, parameters).ConfigureAwait(false);
    }
}
