/*
 * Keeps director accounts in the SQLite table anvil_directors. Each call opens its own connection
 * and disposes it when the call ends. InitializeAsync creates the table and has to run before the
 * other methods, which all assume the table exists. EnsureDirectorAsync inserts or updates a
 * director by id, and the two Find methods read one back into an AnvilDirectorAccount.
 * PasswordVerifier then checks a sign-in password against the account's stored PasswordHash.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.Data.Sqlite;

namespace TelraZo;

/// <summary>
/// The Engineering Director accounts that sign in with a password, kept in telrazo.db.
/// </summary>
public sealed class AnvilIdentityStore(string connectionString)
{
    /// <summary>
    /// IF NOT EXISTS makes repeated calls harmless. The NOCASE collation on email makes every later
    /// comparison against that column case-insensitive for ASCII letters.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await ExecuteAsync(connection, """
CREATE TABLE IF NOT EXISTS anvil_directors (
    director_id TEXT PRIMARY KEY,
    organization_id TEXT NOT NULL,
    display_name TEXT NOT NULL,
    email TEXT NOT NULL COLLATE NOCASE,
    password_hash TEXT NOT NULL,
    enabled INTEGER NOT NULL,
    created_at TEXT NOT NULL
);
""", cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The provisioned director is written on every start, so a changed name, email or password
    /// hash in the service settings takes effect on restart; the first CreatedAt is kept.
    /// </summary>
    public async Task EnsureDirectorAsync(AnvilDirectorAccount account, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // ON CONFLICT updates every column except created_at, so the first CreatedAt written is
        // kept. Enabled is bound as a bool and stored as 0 or 1. CreatedAt uses the "O" round-trip
        // format, which FindAsync reads back with DateTimeOffset.Parse.
        await ExecuteAsync(connection, """
INSERT INTO anvil_directors (director_id, organization_id, display_name, email, password_hash, enabled, created_at)
VALUES ($id, $organizationId, $displayName, $email, $passwordHash, $enabled, $createdAt)
ON CONFLICT(director_id) DO UPDATE SET
    organization_id = excluded.organization_id, display_name = excluded.display_name, email = excluded.email,
    password_hash = excluded.password_hash, enabled = excluded.enabled;
""", cancellationToken, ("$id", account.DirectorId.ToString("D")), ("$organizationId", account.OrganizationId.ToString("D")),
            ("$displayName", account.DisplayName), ("$email", account.Email), ("$passwordHash", account.PasswordHash),
            ("$enabled", account.Enabled), ("$createdAt", account.CreatedAt.ToString("O"))).ConfigureAwait(false);
    }

    public Task<AnvilDirectorAccount?> FindByEmailAsync(string email, CancellationToken cancellationToken = default) =>
        FindAsync("email = $value", email.Trim(), cancellationToken);

    /// <summary>
    /// The "D" format matches the way EnsureDirectorAsync writes director_id, so the text
    /// comparison lines up.
    /// </summary>
    public Task<AnvilDirectorAccount?> FindByIdAsync(Guid directorId, CancellationToken cancellationToken = default) =>
        FindAsync("director_id = $value", directorId.ToString("D"), cancellationToken);

    private async Task<AnvilDirectorAccount?> FindAsync(string condition, string value, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // The condition comes only from the two callers above. The looked-up value itself is bound
        // as the $value parameter.
        command.CommandText = $"SELECT director_id, organization_id, display_name, email, password_hash, enabled, created_at FROM anvil_directors WHERE {condition};";
        command.Parameters.AddWithValue("$value", value);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        // Only the first row is read. email has no unique constraint, so when several rows match,
        // the first one the reader returns wins. No row gives null.
        return await reader.ReadAsync(cancellationToken).ConfigureAwait(false)
            ? new AnvilDirectorAccount(Guid.Parse(reader.GetString(0)), Guid.Parse(reader.GetString(1)), reader.GetString(2),
                reader.GetString(3), reader.GetString(4), reader.GetBoolean(5), DateTimeOffset.Parse(reader.GetString(6)))
            : null;
    }

    /// <summary>
    /// The connection is returned open, and the caller owns it and must dispose it.
    /// </summary>
    private async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken)
    {
        var connection = new SqliteConnection(connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        return connection;
    }

    private static async Task ExecuteAsync(SqliteConnection connection, string sql, CancellationToken cancellationToken, params (string Name, object Value)[] parameters)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
}

/// <summary>
/// Checks a password against a hash in ASP.NET Core Identity's PasswordHasher format (version 3:
/// Base64 of 0x01, PRF, iteration count, salt length, salt and PBKDF2 subkey), the form the setup
/// program writes as TELRAZO_ADMIN_PASSWORD_HASH. A blank or unknown hash never matches.
/// </summary>
public static class PasswordVerifier
{
    public static bool Verify(string password, string hash)
    {
        try
        {
            // Any result other than Failed counts as a match, so SuccessRehashNeeded is accepted
            // as well. The user argument is passed as null.
            return new PasswordHasher<AnvilDirectorAccount>().VerifyHashedPassword(null!, hash, password) != PasswordVerificationResult.Failed;
        }
        catch (FormatException)
        {
            // A hash that is not valid Base64 raises FormatException, which is turned into a
            // non-match rather than an error.
            return false;
        }
    }
}
