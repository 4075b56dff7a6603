/*
 * Keeps one Sentinel configuration row per organization in SQLite, holding the whole record as
 * JSON plus copies of its organization, engineer, mode and update time as columns. Each call opens
 * its own connection through SqliteRows and disposes it when done, and the first open on an
 * instance also runs the table's CREATE statement.
 */
using Forge.EngineerRegistry.Abstractions;
using Microsoft.Data.Sqlite;

namespace Forge.Registries.Sqlite;

/// <summary>
/// One Sentinel configuration per organization, stored as JSON beside its key columns.
/// </summary>
public sealed class SqliteSentinelConfigurationStore : ISentinelConfigurationStore
{
    private readonly string _connectionString;
    /// <summary>
    /// Set only after an open that ran the schema has succeeded, so a failed creation is tried
    /// again on the next call. Two racing first calls may both run the schema, which IF NOT EXISTS
    /// tolerates.
    /// </summary>
    private volatile bool _schemaReady;

    public SqliteSentinelConfigurationStore(string connectionString) => _connectionString = connectionString;

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // Opening and disposing a connection is enough here, because the first open creates the
        // table.
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Null until the organization's configuration was first saved.
    /// </summary>
    public async Task<SentinelConfiguration?> GetAsync(Guid organizationId, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // organization_id is the primary key, so the query yields at most one row, and
        // FirstOrDefault turns no row into null.
        return (await SqliteRows.QueryAsync<SentinelConfiguration>(connection, null, "SELECT configuration_json FROM sentinel_configurations WHERE organization_id = $id;", cancellationToken, ("$id", organizationId)).ConfigureAwait(false)).FirstOrDefault();
    }

    public async Task SaveAsync(SentinelConfiguration configuration, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // This upsert is keyed on organization_id, so a second save for the same organization
        // replaces every other column of the existing row, JSON included.
        await SqliteRows.ExecuteAsync(connection, null, """
INSERT INTO sentinel_configurations (organization_id, engineer_id, mode, updated_at, configuration_json)
VALUES ($id, $engineerId, $mode, $updatedAt, $json)
ON CONFLICT(organization_id) DO UPDATE SET
    engineer_id = excluded.engineer_id, mode = excluded.mode, updated_at = excluded.updated_at, configuration_json = excluded.configuration_json;
""", cancellationToken, ("$id", configuration.OrganizationId), ("$engineerId", configuration.EngineerId), ("$mode", configuration.Mode),
            ("$updatedAt", configuration.UpdatedAt), ("$json", SqliteRows.Serialize(configuration))).ConfigureAwait(false);
    }

    private async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken)
    {
        var connection = await SqliteRows.OpenAsync(_connectionString, _schemaReady ? null : """
CREATE TABLE IF NOT EXISTS sentinel_configurations (
    organization_id TEXT PRIMARY KEY,
    engineer_id TEXT NOT NULL,
    mode INTEGER NOT NULL,
    updated_at TEXT NOT NULL,
    configuration_json TEXT NOT NULL
);
""", cancellationToken).ConfigureAwait(false);
        _schemaReady = true;
        return connection;
    }
}
