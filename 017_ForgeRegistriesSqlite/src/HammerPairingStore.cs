using System;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using Forge.AI.Abstractions;
using Forge.EngineerRegistry.Abstractions;
using Forge.OrganizationRegistry.Abstractions;
using Forge.Domain;

namespace Forge.Registries.Sqlite;

/// <summary>
/// Immutable pairing invitation for Hammer connection
/// </summary>
public sealed record HammerPairingInvitation(
    Guid InvitationId,
    Guid OrganizationId,
    Guid DirectorId,
    string CodeHash,
    DateTimeOffset CreatedAt,
    DateTimeOffset ExpiresAt,
    DateTimeOffset? UsedAt);

/// <summary>
/// Immutable trusted Hammer record
/// </summary>
public sealed record TrustedHammer(
    Guid HammerId,
    Guid OrganizationId,
    Guid DirectorId,
    string Name,
    string MachineName,
    DateTimeOffset PairedAt,
    DateTimeOffset? LastConnectedAt,
    bool Revoked);

/// <summary>
/// Pairing invitations and trusted Hammer workstations. Only hashes of pairing codes and device
/// credentials are stored; callers hash them before every call. Revoked Hammers stay listed.
/// </summary>
public sealed class HammerTrustStore
{
    private readonly string _connectionString;
    private volatile bool _schemaReady;

    public HammerTrustStore(string connectionString) => _connectionString = connectionString;

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// code_sha256 is UNIQUE, so a second invitation with the same code hash throws.
    /// </summary>
    public async Task CreateInvitationAsync(HammerPairingInvitation invitation, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await SqliteRows.ExecuteAsync(connection, null, """
INSERT INTO hammer_pairing_invitations (invitation_id, organization_id, code_sha256, expires_at, used_at, invitation_json)
VALUES ($id, $organizationId, $hash, $expiresAt, NULL, $json);
""", cancellationToken, ("$id", invitation.InvitationId), ("$organizationId", invitation.OrganizationId), ("$hash", invitation.CodeHash),
            ("$expiresAt", invitation.ExpiresAt), ("$json", SqliteRows.Serialize(invitation with { UsedAt = null }))).ConfigureAwait(false);
    }

    /// <summary>
    /// One statement marks the invitation used, so a code works once. Unknown, expired and used
    /// codes all give null.
    /// </summary>
    public async Task<HammerPairingInvitation?> ConsumeInvitationAsync(string codeHash, DateTimeOffset usedAt, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        var used = await SqliteRows.QueryAsync<HammerPairingInvitation>(connection, null, """
UPDATE hammer_pairing_invitations SET used_at = $usedAt, invitation_json = json_set(invitation_json, '$.usedAt', $usedAt)
WHERE code_sha256 = $hash AND used_at IS NULL AND expires_at > $usedAt
RETURNING invitation_json;
""", cancellationToken, ("$usedAt", usedAt), ("$hash", codeHash)).ConfigureAwait(false);
        return used.FirstOrDefault();
    }

    /// <summary>
    /// Pairing the same Hammer id again replaces its record and credential.
    /// </summary>
    public async Task TrustAsync(TrustedHammer hammer, string credentialHash, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await SqliteRows.ExecuteAsync(connection, null, """
INSERT INTO trusted_hammers (hammer_id, organization_id, credential_sha256, revoked, paired_at, hammer_json)
VALUES ($id, $organizationId, $credential, $revoked, $pairedAt, $json)
ON CONFLICT(hammer_id) DO UPDATE SET
    organization_id = excluded.organization_id, credential_sha256 = excluded.credential_sha256,
    revoked = excluded.revoked, paired_at = excluded.paired_at, hammer_json = excluded.hammer_json;
""", cancellationToken, ("$id", hammer.HammerId), ("$organizationId", hammer.OrganizationId), ("$credential", credentialHash),
            ("$revoked", hammer.Revoked), ("$pairedAt", hammer.PairedAt), ("$json", SqliteRows.Serialize(hammer))).ConfigureAwait(false);
    }

    /// <summary>
    /// A matching, unrevoked credential stamps LastConnectedAt and returns the Hammer; anything
    /// else gives null.
    /// </summary>
    public async Task<TrustedHammer?> ValidateAsync(Guid hammerId, string credentialHash, DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        var valid = await SqliteRows.QueryAsync<TrustedHammer>(connection, null, """
UPDATE trusted_hammers SET hammer_json = json_set(hammer_json, '$.lastConnectedAt', $now)
WHERE hammer_id = $id AND credential_sha256 = $credential AND revoked = 0
RETURNING hammer_json;
""", cancellationToken, ("$now", now), ("$id", hammerId), ("$credential", credentialHash)).ConfigureAwait(false);
        return valid.FirstOrDefault();
    }

    public async Task<TrustedHammer?> FindAsync(Guid hammerId, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        return (await SqliteRows.QueryAsync<TrustedHammer>(connection, null, "SELECT hammer_json FROM trusted_hammers WHERE hammer_id = $id;", cancellationToken, ("$id", hammerId)).ConfigureAwait(false)).FirstOrDefault();
    }

    public async Task<IReadOnlyList<TrustedHammer>> GetTrustedAsync(Guid organizationId, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        return await SqliteRows.QueryAsync<TrustedHammer>(connection, null, "SELECT hammer_json FROM trusted_hammers WHERE organization_id = $organizationId ORDER BY paired_at DESC;", cancellationToken, ("$organizationId", organizationId)).ConfigureAwait(false);
    }

    /// <summary>
    /// True only when this call revoked the Hammer; an unknown or already revoked one gives false.
    /// </summary>
    public async Task<bool> RevokeAsync(Guid hammerId, Guid organizationId, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        return await SqliteRows.ExecuteAsync(connection, null, "UPDATE trusted_hammers SET revoked = 1, hammer_json = json_set(hammer_json, '$.revoked', json('true')) WHERE hammer_id = $id AND organization_id = $organizationId AND revoked = 0;", cancellationToken,
            ("$id", hammerId), ("$organizationId", organizationId)).ConfigureAwait(false) == 1;
    }

    public async Task RevokeAllAsync(Guid organizationId, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await SqliteRows.ExecuteAsync(connection, null, "UPDATE trusted_hammers SET revoked = 1, hammer_json = json_set(hammer_json, '$.revoked', json('true')) WHERE organization_id = $organizationId;", cancellationToken,
            ("$organizationId", organizationId)).ConfigureAwait(false);
    }

    private async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken)
    {
        var connection = await SqliteRows.OpenAsync(_connectionString, _schemaReady ? null : """
CREATE TABLE IF NOT EXISTS hammer_pairing_invitations (
    invitation_id TEXT PRIMARY KEY,
    organization_id TEXT NOT NULL,
    code_sha256 TEXT NOT NULL UNIQUE,
    expires_at TEXT NOT NULL,
    used_at TEXT NULL,
    invitation_json TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS trusted_hammers (
    hammer_id TEXT PRIMARY KEY,
    organization_id TEXT NOT NULL,
    credential_sha256 TEXT NOT NULL,
    revoked INTEGER NOT NULL,
    paired_at TEXT NOT NULL,
    hammer_json TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_trusted_hammers_organization ON trusted_hammers(organization_id, paired_at DESC);
""", cancellationToken).ConfigureAwait(false);
        _schemaReady = true;
        return connection;
    }
}
