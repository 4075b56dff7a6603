/*
 * Stores one connect grant per engineer and device as JSON in a SQLite table, and keeps a SHA-256
 * digest of each row in the secret vault, so a row whose text no longer matches its digest reads
 * back as absent. Approve validates an approval, builds a grant, checks it with Authorized, then
 * saves it; Revoke rewrites the stored grant with Revoked set. IsCurrent links a discovery proof
 * to the stored grant by grant id and host key, then reruns Authorized, so device, session and
 * access checks apply on every call and not only at approval. Rsa and Fingerprint turn a base64
 * modulus and exponent into a key and a hex SHA-256 of its SubjectPublicKeyInfo.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Forge.EngineerRegistry.Abstractions;
using Forge.Registries.Sqlite;
using Microsoft.Data.Sqlite;

namespace TelraZo;

public sealed class ConnectWorkspaceTrust(AnvilOptions options, CertificateSecretVault vault, HammerTrustStore devices, AnvilUserAccessStore users)
{
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// The same reference keys both the table row and the vault digest, scoped by organization,
    /// engineer and device, so each engineer and device pair holds at most one grant and a later
    /// save overwrites the earlier one.
    /// </summary>
    private string Reference(Guid engineerId, Guid deviceId) => $"secret:organization/{options.OrganizationId:N}/workspace-connect/{engineerId:N}/{deviceId:N}";
    public static RSA Rsa(ConnectWorkspaceKey key)
    {
        if (string.IsNullOrEmpty(key?.Modulus) || string.IsNullOrEmpty(key.Exponent)) throw new InvalidDataException("EXECUTOR_KEY_INVALID");
        var rsa = RSA.Create();
        try
        {
            var modulus = Convert.FromBase64String(key.Modulus);
            var exponent = Convert.FromBase64String(key.Exponent);
            // Bounds allow moduli of 256 to 512 bytes, that is 2048 to 4096 bits, and exponents of
            // 1 to 4 bytes; 65537, for example, takes 3 bytes.
            if (modulus.Length is < 256 or > 512 || exponent.Length is < 1 or > 4) throw new InvalidDataException("EXECUTOR_KEY_INVALID");
            rsa.ImportParameters(new RSAParameters { Modulus = modulus, Exponent = exponent });
            return rsa;
        }
        catch { rsa.Dispose(); throw; }
    }
    public static string Fingerprint(ConnectWorkspaceKey key)
    {
        using var rsa = Rsa(key);
        return Convert.ToHexString(SHA256.HashData(rsa.ExportSubjectPublicKeyInfo()));
    }
    public async Task<ConnectWorkspaceGrant?> Get(Guid engineerId, Guid deviceId, CancellationToken ct)
    {
        var reference = Reference(engineerId, deviceId);
        // Checking the vault first skips opening the database when no digest was ever stored.
        if (!vault.Exists(options.OrganizationId, reference)) return null;
        await using var db = await Open(ct);
        using var command = db.CreateCommand();
        command.CommandText = "SELECT grant_json FROM workspace_connect_grants WHERE reference=$ref";
        command.Parameters.AddWithValue("$ref", reference);
        // A missing row and a row whose digest differs from the vault copy both give null, so an
        // edited row counts as no grant.
        if (await command.ExecuteScalarAsync(ct) is not string json || Digest(json) != await vault.ResolveAsync(options.OrganizationId, reference, ct)) return null;
        return JsonSerializer.Deserialize<ConnectWorkspaceGrant>(json, Json);
    }
    private static string Digest(string json) => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(json)));
    private async Task<SqliteConnection> Open(CancellationToken ct)
    {
        // With pooling off each call gets its own connection, and the table is created on every
        // open, so no separate setup step is needed.
        var db = new SqliteConnection("Data Source=" + Path.Combine(options.DataDirectory, "telrazo.db") + ";Pooling=False");
        await db.OpenAsync(ct);
        using (var command = db.CreateCommand())
        {
            command.CommandText = "CREATE TABLE IF NOT EXISTS workspace_connect_grants(reference TEXT PRIMARY KEY, grant_json TEXT NOT NULL)";
            await command.ExecuteNonQueryAsync(ct);
        }
        return db;
    }
    private async Task Save(ConnectWorkspaceGrant grant, CancellationToken ct)
    {
        var reference = Reference(grant.EngineerId, grant.DeviceId);
        var json = JsonSerializer.Serialize(grant, Json);
        await using (var db = await Open(ct))
        using (var command = db.CreateCommand())
        {
            command.CommandText = "INSERT INTO workspace_connect_grants(reference,grant_json) VALUES($ref,$json) ON CONFLICT(reference) DO UPDATE SET grant_json=excluded.grant_json";
            command.Parameters.AddWithValue("$ref", reference);
            command.Parameters.AddWithValue("$json", json);
            await command.ExecuteNonQueryAsync(ct);
            // The digest is written after the row; if this store fails, Get then finds no digest
            // or an old one and returns null.
            await vault.StoreAsync(options.OrganizationId, reference, Digest(json), ct);
        }
    }
    public async Task<bool> Authorized(EngineerProfile engineer, ConnectWorkspaceGrant grant, CancellationToken ct)
    {
        var device = await devices.FindAsync(grant.DeviceId, ct);
        return !grant.Revoked
            && grant.EngineerId == engineer.EngineerId
            && grant.Binding == WorkspaceDiscoveryAuthority.Binding(engineer)
            && device is { Revoked: false }
            && device.OrganizationId == engineer.OrganizationId
            && await users.IsSessionAuthorizedAsync(grant.UserId, grant.DeviceId, engineer.OrganizationId, grant.Role, ct)
            && (grant.UserId == options.DirectorId || await users.CanAccessEngineerAsync(grant.UserId, engineer.EngineerId, ct));
    }
    public async Task<bool> IsCurrent(EngineerProfile engineer, WorkspaceDiscoveryVerification proof, CancellationToken ct)
    {
        if (proof.ExecutorDeviceId is not { } deviceId || proof.ExecutorGrantId is not { } grantId) return false;
        var grant = await Get(engineer.EngineerId, deviceId, ct);
        return grant is not null && grant.GrantId == grantId && grant.Approval.HostKeySha256 == proof.SshHostKeySha256 && await Authorized(engineer, grant, ct);
    }
    public async Task<ConnectWorkspaceGrant> Approve(EngineerProfile engineer, Guid device, Guid user, string role, ConnectWorkspaceApproval approval, CancellationToken ct)
    {
        // The fingerprint comparison is ordinal, so it must match Convert.ToHexString's uppercase
        // hex; the host key must be SHA256: followed by 43 unpadded base64 characters.
        if (approval.PublicKey is null || !System.Text.RegularExpressions.Regex.IsMatch(approval.SshTarget ?? "", "^[A-Za-z0-9_][A-Za-z0-9_.@:-]{0,254}$") || !System.Text.RegularExpressions.Regex.IsMatch(approval.HostKeySha256 ?? "", "^SHA256:[A-Za-z0-9+/]{43}$") || !string.Equals(Fingerprint(approval.PublicKey), approval.ExecutorFingerprint, StringComparison.Ordinal))
            throw new InvalidDataException("EXECUTOR_APPROVAL_MISMATCH");
        var grant = new ConnectWorkspaceGrant(Guid.NewGuid(), engineer.EngineerId, device, user, role, WorkspaceDiscoveryAuthority.Binding(engineer), approval, DateTimeOffset.UtcNow, false);
        // Checking before Save means a rejected grant is never stored.
        if (!await Authorized(engineer, grant, ct)) throw new InvalidOperationException("EXECUTOR_AUTHORITY_REQUIRED");
        await Save(grant, ct);
        return grant;
    }
    public async Task Revoke(Guid engineer, Guid device, CancellationToken ct)
    {
        // A missing or unverifiable grant leaves nothing to revoke; a revoked grant keeps its
        // GrantId, and IsCurrent then fails through Authorized.
        if (await Get(engineer, device, ct) is { } grant) await Save(grant with { Revoked = true }, ct);
    }
}
