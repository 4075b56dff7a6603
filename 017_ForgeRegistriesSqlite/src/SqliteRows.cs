using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Forge.Registries.Sqlite;

/// <summary>
/// Shared by the stores of this library: rows keep the full record as Web-default JSON (camelCase,
/// so json_set paths such as '$.revoked' name the properties) beside the key columns, and every
/// value is bound as a parameter.
/// </summary>
internal static class SqliteRows
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Returns an open connection that the caller owns. A store passes its schema on its first
    /// open; every statement uses IF NOT EXISTS, so an existing file keeps its data.
    /// </summary>
    public static async Task<SqliteConnection> OpenAsync(string connectionString, string? schema, CancellationToken cancellationToken)
    {
        var connection = new SqliteConnection(connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        if (schema is not null) await ExecuteAsync(connection, null, schema, cancellationToken).ConfigureAwait(false);
        return connection;
    }

    /// <summary>
    /// Reads the first column of every row as JSON.
    /// </summary>
    public static async Task<IReadOnlyList<T>> QueryAsync<T>(SqliteConnection connection, SqliteTransaction? transaction, string sql, CancellationToken cancellationToken, params (string Name, object? Value)[] parameters)
    {
        var values = new List<T>();
        await using var command = Command(connection, transaction, sql, parameters);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) values.Add(Deserialize<T>(reader.GetString(0)));
        return values;
    }

    public static async Task<int> ExecuteAsync(SqliteConnection connection, SqliteTransaction? transaction, string sql, CancellationToken cancellationToken, params (string Name, object? Value)[] parameters)
    {
        await using var command = Command(connection, transaction, sql, parameters);
        return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    public static async Task<object?> ScalarAsync(SqliteConnection connection, SqliteTransaction? transaction, string sql, CancellationToken cancellationToken, params (string Name, object? Value)[] parameters)
    {
        await using var command = Command(connection, transaction, sql, parameters);
        return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Guids are stored in "D" form, times as UTC round-trip text (so text order is time order),
    /// booleans and enums as integers.
    /// </summary>
    private static SqliteCommand Command(SqliteConnection connection, SqliteTransaction? transaction, string sql, (string Name, object? Value)[] parameters)
    {
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value switch
            {
                null => DBNull.Value,
                Guid id => id.ToString("D"),
                DateTimeOffset time => time.ToUniversalTime().ToString("O"),
                bool flag => flag ? 1 : 0,
                Enum member => Convert.ToInt32(member),
                _ => value
            });
        return command;
    }

    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, JsonOptions);
    public static T Deserialize<T>(string json) => JsonSerializer.Deserialize<T>(json, JsonOptions) ?? throw new InvalidDataException($"Unable to deserialize {typeof(T).Name}.");
}
