/*
 * Keeps Anvil user accounts, their engineer grants, one-time invitations and per-Hammer
 * credentials in four SQLite tables. Every public method opens its own connection through
 * OpenAsync, and the first successful open also creates the tables. Each row holds a few columns
 * that queries filter or join on, plus a JSON copy of the whole record, and reads return the
 * record from that JSON. Invitations move from created to consumed, consumption leads to a
 * credential being activated, and later logins and sessions are checked against the credential and
 * the account's enabled flag, role and organization.
 */
using Forge.OrganizationRegistry.Abstractions;
using Microsoft.Data.Sqlite;

namespace Forge.Registries.Sqlite;

/// <summary>
/// HumanCostRate, RateCurrency and RateEffectiveAt have no columns of their own, so they live only
/// in user_json.
/// </summary>
public sealed record AnvilUserAccount(
    Guid UserId,
    Guid OrganizationId,
    string DisplayName,
    string? Email,
    string Role,
    bool Enabled,
    DateTimeOffset CreatedAt,
    decimal HumanCostRate = 0m,
    string RateCurrency   = "USD",
    DateTimeOffset? RateEffectiveAt = null);

/// <summary>
/// ExpiresAt and UsedAt are stored both as columns and in invitation_json; CreatedAt is stored only
/// in the JSON.
/// </summary>
public sealed record AnvilUserInvitation(
    Guid InvitationId,
    Guid OrganizationId,
    Guid UserId,
    string CodeHash,
    DateTimeOffset CreatedAt,
    DateTimeOffset ExpiresAt,
    DateTimeOffset? UsedAt = null);

/// <summary>
/// LastConnectedAt exists only in credential_json and is written by ValidateAsync through json_set.
/// </summary>
public sealed record AnvilUserCredential(
    Guid UserId,
    Guid HammerId,
    Guid OrganizationId,
    string CredentialHash,
    DateTimeOffset CreatedAt,
    DateTimeOffset? LastConnectedAt,
    bool Revoked);

/// <summary>
/// Invited Anvil users, their engineer grants, their one-time invitations and the credential each
/// holds per Hammer. Only hashes of codes and credentials are stored; callers hash them first.
/// </summary>
public sealed class AnvilUserAccessStore
{
    private readonly string _connectionString;
    /// <summary>
    /// Starts false, so the first OpenAsync sends the CREATE TABLE script. Calls that run at the
    /// same moment may each send it, which is harmless because every statement uses IF NOT EXISTS.
    /// </summary>
    private volatile bool _schemaReady;

    /// <summary>
    /// Does no I/O; the tables are created on the first open.
    /// </summary>
    public AnvilUserAccessStore(string connectionString) => _connectionString = connectionString;

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // Opening and disposing a connection creates the schema now instead of on the first real
        // call.
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<AnvilUserAccount>> GetUsersAsync(Guid organizationId, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // Rows are sorted by display_name, the column that UpsertUserAsync keeps in step with the
        // JSON copy.
        return await SqliteRows.QueryAsync<AnvilUserAccount>(connection, null, "SELECT user_json FROM anvil_users WHERE organization_id = $organizationId ORDER BY display_name;", cancellationToken, ("$organizationId", organizationId)).ConfigureAwait(false);
    }

    public async Task<AnvilUserAccount?> FindUserAsync(Guid userId, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // user_id is the primary key, so there is at most one row; no row gives null.
        return (await SqliteRows.QueryAsync<AnvilUserAccount>(connection, null, "SELECT user_json FROM anvil_users WHERE user_id = $id;", cancellationToken, ("$id", userId)).ConfigureAwait(false)).FirstOrDefault();
    }

    /// <summary>
    /// Saves the account and replaces its engineer grants with exactly the given ids, together.
    /// </summary>
    public async Task UpsertUserAsync(AnvilUserAccount user, IReadOnlyList<Guid> engineerIds, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // If any later statement throws, disposing the uncommitted transaction rolls back the
        // account change and the grant deletion together.
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        await SqliteRows.ExecuteAsync(connection, transaction, """
INSERT INTO anvil_users (user_id, organization_id, display_name, role, enabled, user_json)
VALUES ($id, $organizationId, $displayName, $role, $enabled, $json)
ON CONFLICT(user_id) DO UPDATE SET
    organization_id = excluded.organization_id, display_name = excluded.display_name,
    role = excluded.role, enabled = excluded.enabled, user_json = excluded.user_json;
DELETE FROM anvil_user_engineer_grants WHERE user_id = $id;
""", cancellationToken, ("$id", user.UserId), ("$organizationId", user.OrganizationId), ("$displayName", user.DisplayName),
            ("$role", user.Role), ("$enabled", user.Enabled), ("$json", SqliteRows.Serialize(user))).ConfigureAwait(false);
        // Distinct stops a repeated id from breaking the (user_id, engineer_id) primary key and
        // failing the whole save. An empty list leaves the user with no grants.
        foreach (var engineerId in engineerIds.Distinct())
            await SqliteRows.ExecuteAsync(connection, transaction, "INSERT INTO anvil_user_engineer_grants (user_id, engineer_id) VALUES ($id, $engineerId);", cancellationToken,
                ("$id", user.UserId), ("$engineerId", engineerId)).ConfigureAwait(false);
        // Only after the commit do the account and its new grant set become visible.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<Guid>> GetEngineerGrantsAsync(Guid userId, CancellationToken cancellationToken = default)
    {
        var values = new List<Guid>();
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT engineer_id FROM anvil_user_engineer_grants WHERE user_id = $id ORDER BY engineer_id;";
        // The id is bound as hyphenated text, and each row is read back with Guid.Parse.
        command.Parameters.AddWithValue("$id", userId.ToString("D"));
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) values.Add(Guid.Parse(reader.GetString(0)));
        return values;
    }

    /// <summary>
    /// Only an enabled user holding a grant for the engineer may act on it.
    /// </summary>
    public async Task<bool> CanAccessEngineerAsync(Guid userId, Guid engineerId, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // The join on enabled = 1 makes a disabled user get false even while its grants remain. An
        // unknown user or engineer counts 0 and also gives false.
        return Convert.ToInt64(await SqliteRows.ScalarAsync(connection, null, """
SELECT COUNT(*) FROM anvil_user_engineer_grants g JOIN anvil_users u ON u.user_id = g.user_id
WHERE g.user_id = $id AND g.engineer_id = $engineerId AND u.enabled = 1;
""", cancellationToken, ("$id", userId), ("$engineerId", engineerId)).ConfigureAwait(false)) > 0;
    }

    /// <summary>
    /// code_sha256 is UNIQUE, so a second invitation with the same code hash throws.
    /// </summary>
    public async Task CreateInvitationAsync(AnvilUserInvitation invitation, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // The JSON is saved with UsedAt forced to null to match the NULL used_at column, so a new
        // invitation always starts unused.
        await SqliteRows.ExecuteAsync(connection, null, """
INSERT INTO anvil_user_invitations (invitation_id, organization_id, user_id, code_sha256, expires_at, used_at, invitation_json)
VALUES ($id, $organizationId, $userId, $hash, $expiresAt, NULL, $json);
""", cancellationToken, ("$id", invitation.InvitationId), ("$organizationId", invitation.OrganizationId), ("$userId", invitation.UserId),
            ("$hash", invitation.CodeHash), ("$expiresAt", invitation.ExpiresAt), ("$json", SqliteRows.Serialize(invitation with { UsedAt = null }))).ConfigureAwait(false);
    }

    /// <summary>
    /// One statement marks the invitation used, so a code works once. Unknown, expired and used
    /// codes all give null.
    /// </summary>
    public async Task<AnvilUserInvitation?> ConsumeInvitationAsync(string codeHash, DateTimeOffset usedAt, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // Because used_at IS NULL is part of the WHERE, two calls racing on the same code cannot
        // both match; only the first gets a row back. Expiry is strict: with expires_at equal to
        // usedAt the row does not match. Since json_set runs in the same statement, the returned
        // record already carries UsedAt.
        return (await SqliteRows.QueryAsync<AnvilUserInvitation>(connection, null, """
UPDATE anvil_user_invitations SET used_at = $usedAt, invitation_json = json_set(invitation_json, '$.usedAt', $usedAt)
WHERE code_sha256 = $hash AND used_at IS NULL AND expires_at > $usedAt
RETURNING invitation_json;
""", cancellationToken, ("$usedAt", usedAt), ("$hash", codeHash)).ConfigureAwait(false)).FirstOrDefault();
    }

    /// <summary>
    /// Issues the user's credential for one Hammer, replacing any earlier one for that pair.
    /// </summary>
    public async Task ActivateAsync(AnvilUserCredential credential, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // On conflict the hash, revoked flag, organization and JSON are all replaced. Passing
        // Revoked = false for a pair that was revoked therefore makes it usable again.
        await SqliteRows.ExecuteAsync(connection, null, """
INSERT INTO anvil_user_credentials (user_id, hammer_id, organization_id, credential_sha256, revoked, credential_json)
VALUES ($userId, $hammerId, $organizationId, $hash, $revoked, $json)
ON CONFLICT(user_id, hammer_id) DO UPDATE SET
    organization_id = excluded.organization_id, credential_sha256 = excluded.credential_sha256,
    revoked = excluded.revoked, credential_json = excluded.credential_json;
""", cancellationToken, ("$userId", credential.UserId), ("$hammerId", credential.HammerId), ("$organizationId", credential.OrganizationId),
            ("$hash", credential.CredentialHash), ("$revoked", credential.Revoked), ("$json", SqliteRows.Serialize(credential))).ConfigureAwait(false);
    }

    /// <summary>
    /// A matching, unrevoked credential of an enabled user stamps LastConnectedAt and returns the
    /// account; anything else gives null.
    /// </summary>
    public async Task<AnvilUserAccount?> ValidateAsync(Guid userId, Guid hammerId, string credentialHash, DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // The update doubles as the check, so the hash match, the revoked flag and the enabled
        // user are tested and LastConnectedAt is stamped in one statement.
        var stamped = await SqliteRows.ExecuteAsync(connection, null, """
UPDATE anvil_user_credentials SET credential_json = json_set(credential_json, '$.lastConnectedAt', $now)
WHERE user_id = $userId AND hammer_id = $hammerId AND credential_sha256 = $hash AND revoked = 0
  AND EXISTS (SELECT 1 FROM anvil_users WHERE user_id = $userId AND enabled = 1);
""", cancellationToken, ("$now", now), ("$userId", userId), ("$hammerId", hammerId), ("$hash", credentialHash)).ConfigureAwait(false);
        // (user_id, hammer_id) is the credential key, so at most one row can change. Exactly one
        // changed row means success, and the account is then read on a fresh connection.
        return stamped == 1 ? await FindUserAsync(userId, cancellationToken).ConfigureAwait(false) : null;
    }

    /// <summary>
    /// A Hammer session stays authorized while the user is enabled in the organization, still has
    /// the role the session was issued with, and holds an unrevoked credential for that Hammer.
    /// </summary>
    public async Task<bool> IsSessionAuthorizedAsync(Guid userId, Guid hammerId, Guid organizationId, string role, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // Organization is compared on both the credential and the user, so moving the user to
        // another organization ends the session. Role is an exact string match, so any change of
        // role also returns false.
        return Convert.ToInt64(await SqliteRows.ScalarAsync(connection, null, """
SELECT COUNT(*) FROM anvil_user_credentials c JOIN anvil_users u ON u.user_id = c.user_id
WHERE c.user_id = $userId AND c.hammer_id = $hammerId AND c.revoked = 0 AND c.organization_id = $organizationId
  AND u.organization_id = $organizationId AND u.enabled = 1 AND u.role = $role;
""", cancellationToken, ("$userId", userId), ("$hammerId", hammerId), ("$organizationId", organizationId), ("$role", role)).ConfigureAwait(false)) > 0;
    }

    /// <summary>
    /// Opens a connection for each call, and the caller disposes it.
    /// </summary>
    private async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken)
    {
        // Passes the schema script only while _schemaReady is false; after that, null skips it.
        var connection = await SqliteRows.OpenAsync(_connectionString, _schemaReady ? null : """
CREATE TABLE IF NOT EXISTS anvil_users (
    user_id TEXT PRIMARY KEY,
    organization_id TEXT NOT NULL,
    display_name TEXT NOT NULL,
    role TEXT NOT NULL,
    enabled INTEGER NOT NULL,
    user_json TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS anvil_user_engineer_grants (
    user_id TEXT NOT NULL,
    engineer_id TEXT NOT NULL,
    PRIMARY KEY (user_id, engineer_id)
);
CREATE TABLE IF NOT EXISTS anvil_user_invitations (
    invitation_id TEXT PRIMARY KEY,
    organization_id TEXT NOT NULL,
    user_id TEXT NOT NULL,
    code_sha256 TEXT NOT NULL UNIQUE,
    expires_at TEXT NOT NULL,
    used_at TEXT NULL,
    invitation_json TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS anvil_user_credentials (
    user_id TEXT NOT NULL,
    hammer_id TEXT NOT NULL,
    organization_id TEXT NOT NULL,
    credential_sha256 TEXT NOT NULL,
    revoked INTEGER NOT NULL,
    credential_json TEXT NOT NULL,
    PRIMARY KEY (user_id, hammer_id)
);
""", cancellationToken).ConfigureAwait(false);
        // Set only after the open and the script have succeeded, so a failed first attempt sends
        // the script again next time.
        _schemaReady = true;
        return connection;
    }
}
