/*
 * Stores the operations domain in one SQLite database. Each record is kept as Web-style JSON text,
 * plus a few copied columns used to filter, sort and detect key conflicts. Every public method
 * opens its own connection through OpenAsync, runs one command (evidence paging and fact
 * supersession run a short series) and disposes the connection, so the connection string is the
 * only shared state. Reads turn the JSON column back into the domain type. Writes either upsert on
 * the primary key, insert-or-ignore for append-only logs, or plain-insert memory snapshots.
 * InitializeAsync must have created the tables before any other call.
 */
using System.Text.Json;
using Forge.Operations.Abstractions;
using Microsoft.Data.Sqlite;

namespace Forge.Operations.Sqlite;

/// <summary>
/// One class implements every store interface, so all of them share one database file and the
/// schema created by InitializeAsync.
/// </summary>
public sealed class SqliteOperationsStore : IOperationsInitializer, IMissionStore, IEngineerTimelineStore, IWorkingSessionStore, IEngineeringJournal, IOperationalIntelligenceStore, IOperationalMemoryStore, IReasoningSessionTelemetryStore, IPlatformOperationsStore, IProjectWorkbookStore, IModuleStore, ILegacyAuthorityReviewStore
{
    /// <summary>
    /// Maps an evidence collection name to its table, id column, JSON column, date column and the
    /// JSON property whose string value becomes the preview. Only the four names shown are
    /// accepted. Any other name, including one with different casing such as "Journal", throws
    /// ArgumentException before a connection opens. The fifth element names a property inside the
    /// stored JSON, not a table column, and these lower-camel names match the Web serializer
    /// defaults used by Serialize.
    /// </summary>
    private static (string Table, string Id, string Json, string Date, string Title) EvidenceTable(string collection) => collection switch {
        "journal" => ("engineering_journal", "entry_id", "entry_json", "recorded_at", "summary"),
        "timeline" => ("engineer_timeline", "entry_id", "entry_json", "occurred_at", "title"),
        "intelligence" => ("operational_intelligence", "fact_id", "fact_json", "verified_at", "title"),
        "memory" => ("operational_memory_snapshots", "snapshot_id", "snapshot_json", "rebuilt_at", "summary"),
        _ => throw new ArgumentException("Unsupported evidence collection.")
    };
    /// <summary>
    /// Returns one page of evidence references for an engineer in an organization, paged by SQLite
    /// rowid rather than by date. On a first call without a ceiling, the current highest rowid
    /// becomes the ceiling and is returned. Callers pass that ceiling and the returned cursor back
    /// as after, so rows inserted later never shift the pages. Example with limit 2 and rows 5, 7,
    /// 9: newest-first page one returns 9 and 7 with ceiling 9 and cursor 7, and the call with
    /// after 7 returns 5 and no cursor.
    /// </summary>
    public async Task<EvidencePage> GetEvidencePageAsync(Guid organizationId, Guid engineerId, string collection, string order = "newest", long? ceiling = null, long? after = null, int limit = 20, CancellationToken cancellationToken = default)
    {
        // Rejects an unknown order, a limit outside 1..20, a negative ceiling or cursor, and a
        // cursor without its ceiling. Lifted comparisons with a null ceiling or after evaluate to
        // false, so only negative values that are actually given fail. Example: order "oldest",
        // after 5 and a null ceiling throws, because the cursor has no snapshot to belong to.
        if ((order != "newest" && order != "oldest") || limit < 1 || limit > 20 || ceiling < 0 || after < 0 || (after != null && ceiling == null)) throw new ArgumentException("Invalid evidence cursor.");
        // The collection is resolved before the connection opens, so an unknown name costs no
        // database work.
        var table = EvidenceTable(collection);
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.Parameters.AddWithValue("$org", organizationId.ToString());
        command.Parameters.AddWithValue("$engineer", engineerId.ToString());
        // The same command and its $org and $engineer parameters serve both the ceiling query and
        // the page query. COALESCE turns an empty result into 0, so an engineer with no rows gets
        // ceiling 0. Because automatically assigned rowids start at 1, that ceiling yields an
        // empty page with no cursor.
        if (ceiling == null) { command.CommandText = $"SELECT COALESCE(MAX(rowid),0) FROM {table.Table} WHERE organization_id=$org AND engineer_id=$engineer;"; ceiling = Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)); }
        // Table and column names come from EvidenceTable's fixed tuples, and only values travel as
        // parameters. The $after IS NULL branch lets the first page run without a cursor. Newest
        // uses rowid < after with descending order, and oldest uses rowid > after with ascending
        // order. The ceiling applies in both directions, so an oldest-first walk stops at the
        // snapshot.
        command.CommandText = $"SELECT rowid,{table.Id},{table.Json},{table.Date} FROM {table.Table} WHERE organization_id=$org AND engineer_id=$engineer AND rowid<=$ceiling AND ($after IS NULL OR rowid {(order == "newest" ? "<" : ">")} $after) ORDER BY rowid {(order == "newest" ? "DESC" : "ASC")} LIMIT $limit;";
        // Asks for limit + 1 rows; the extra row is never returned and only shows that another
        // page exists. A null after is sent as DBNull so the SQL IS NULL test sees a real NULL.
        command.Parameters.AddWithValue("$ceiling", ceiling.Value); command.Parameters.AddWithValue("$after", after ?? (object)DBNull.Value); command.Parameters.AddWithValue("$limit", limit + 1);
        // last stays 0 and more stays false when no rows come back, which gives an empty page with
        // a null cursor.
        var records = new List<EvidenceReference>(); long last = 0; var more = false; await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        // The count check runs before a row is used, so row limit+1 sets more and ends the loop
        // without being added, and last keeps the rowid of the final returned row as the next
        // cursor. Each reference carries the lower-case hex SHA-256 of the full JSON, its length
        // in UTF-16 code units, and a preview. The preview is the title property when it is a JSON
        // string, otherwise empty, cut to 160 characters with " [preview]" appended. Example: a
        // 200-character summary yields its first 160 characters plus the marker. Malformed JSON
        // makes JsonDocument.Parse throw.
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) { if (records.Count == limit) { more = true; break; } last = reader.GetInt64(0); var json = reader.GetString(2); using var document = JsonDocument.Parse(json); var text = document.RootElement.TryGetProperty(table.Title, out var title) && title.ValueKind == JsonValueKind.String ? title.GetString() ?? "" : ""; records.Add(new(collection, Guid.Parse(reader.GetString(1)), HashEvidence(json), json.Length, text.Length > 160 ? text[..160] + " [preview]" : text, reader.GetString(3))); }
        // The cursor is null when the extra row was not seen, which tells callers the walk is
        // complete. The ceiling is echoed back so the next request reuses the same snapshot.
        return new(collection, order, ceiling.Value, more ? last : null, records);
    }
    /// <summary>
    /// Returns a slice of one evidence record's JSON text, found by record id and scoped to the
    /// organization and engineer. expectedHash ties the chunk to the reference from
    /// GetEvidencePageAsync: the whole text is hashed on every call and compared. Chunks from a
    /// record whose JSON changed between calls are therefore refused rather than joined, and count
    /// is capped at 1000 per call.
    /// </summary>
    public async Task<EvidenceChunk?> GetEvidenceChunkAsync(Guid organizationId, Guid engineerId, string collection, Guid recordId, string expectedHash, int offset = 0, int count = 1000, CancellationToken cancellationToken = default)
    {
        // offset and count are checked before any connection opens, but offset is checked against
        // the text length only after the record is read.
        if (offset < 0 || count < 1 || count > 1000) throw new ArgumentException("Invalid chunk range.");
        var table = EvidenceTable(collection); await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false); await using var query = connection.CreateCommand();
        // The id, organization and engineer must all match, so the same id under another scope
        // returns null rather than a record.
        query.CommandText = $"SELECT {table.Json} FROM {table.Table} WHERE {table.Id}=$id AND organization_id=$org AND engineer_id=$engineer;"; query.Parameters.AddWithValue("$id", recordId.ToString()); query.Parameters.AddWithValue("$org", organizationId.ToString()); query.Parameters.AddWithValue("$engineer", engineerId.ToString());
        // A non-string scalar, including no row at all, returns null. A null expectedHash skips
        // the comparison; otherwise case is ignored, so upper-case hex from a caller matches.
        // offset equal to the length is allowed and yields an empty slice. end = offset +
        // min(count, length - offset), and the next offset is end, or null once end reaches the
        // length. Example: for a 2500-character text, offset 2000 with count 1000 gives end 2500,
        // a 500-character slice and no next offset, while offset 0 gives end 1000 and next 1000.
        if (await query.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is not string text) return null; var hash = HashEvidence(text); if (expectedHash != null && !string.Equals(hash, expectedHash, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Evidence reference hash mismatch; do not combine changed records."); if (offset > text.Length) throw new ArgumentException("Offset is outside the record."); var end = offset + Math.Min(count, text.Length - offset); return new(collection, recordId, hash, offset, end < text.Length ? end : null, text.Length, text[offset..end], "JSON text; offsets are UTF-16 code units; SHA-256 of UTF-8 full text");
    }
    /// <summary>
    /// Hashes the UTF-8 bytes of the text and returns 64 lower-case hex characters. Both evidence
    /// methods use it, so page references and chunks agree for unchanged JSON.
    /// </summary>
    private static string HashEvidence(string text) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    /// <summary>
    /// Web defaults write camelCase property names and read case-insensitively. The json_extract
    /// paths in GetWorkingFactsAsync and the preview property names in EvidenceTable depend on that
    /// camelCase shape.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// The only instance state. Each operation opens a fresh connection from it, so methods share
    /// no connection or transaction.
    /// </summary>
    private string _connectionString;

    /// <summary>
    /// The string is stored as given, and nothing is opened until the first call.
    /// </summary>
    public SqliteOperationsStore(string connectionString) => _connectionString = connectionString;

    /// <summary>
    /// Creates every table and index the store uses with IF NOT EXISTS, so running it again on an
    /// existing database changes nothing. An existing table keeps its current columns even if the
    /// definition below differs. Other methods assume this has run. The script holds many
    /// statements in one command text, which Microsoft.Data.Sqlite executes in order.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // Each table pairs a TEXT primary key with a JSON column holding the whole object, plus
        // copied columns used for filters and ORDER BY. Ids are stored as Guid text and timestamps
        // as round-trip "O" strings, so ordering by them is text ordering.
        // legacy_authority_reviews has no organization_id column. engineer_working_sessions is
        // keyed by engineer, allowing one row per engineer.
        command.CommandText = """
CREATE TABLE IF NOT EXISTS engineer_missions (
    mission_id TEXT PRIMARY KEY,
    organization_id TEXT NOT NULL,
    engineer_id TEXT NOT NULL,
    state INTEGER NOT NULL,
    updated_at TEXT NOT NULL,
    mission_json TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_missions_engineer ON engineer_missions(engineer_id, state, updated_at DESC);
CREATE TABLE IF NOT EXISTS engineer_timeline (
    entry_id TEXT PRIMARY KEY,
    organization_id TEXT NOT NULL,
    engineer_id TEXT NOT NULL,
    entry_type INTEGER NOT NULL,
    occurred_at TEXT NOT NULL,
    entry_json TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_timeline_engineer ON engineer_timeline(engineer_id, occurred_at DESC);
CREATE TABLE IF NOT EXISTS engineer_working_sessions (
    engineer_id TEXT PRIMARY KEY,
    organization_id TEXT NOT NULL,
    state INTEGER NOT NULL,
    updated_at TEXT NOT NULL,
    session_json TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS engineering_journal (
    entry_id TEXT PRIMARY KEY,
    organization_id TEXT NOT NULL,
    engineer_id TEXT NOT NULL,
    recorded_at TEXT NOT NULL,
    entry_json TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_journal_engineer ON engineering_journal(engineer_id, recorded_at DESC);
CREATE TABLE IF NOT EXISTS operational_intelligence (
    fact_id TEXT PRIMARY KEY,
    organization_id TEXT NOT NULL,
    engineer_id TEXT NOT NULL,
    mission_id TEXT NULL,
    fact_type INTEGER NOT NULL,
    verified_at TEXT NOT NULL,
    fact_json TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_operational_intelligence_engineer ON operational_intelligence(engineer_id, verified_at DESC);
CREATE TABLE IF NOT EXISTS operational_memory_snapshots (
    snapshot_id TEXT PRIMARY KEY,
    organization_id TEXT NOT NULL,
    engineer_id TEXT NOT NULL,
    version INTEGER NOT NULL,
    rebuilt_at TEXT NOT NULL,
    snapshot_json TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_operational_memory_engineer ON operational_memory_snapshots(engineer_id, version DESC);
CREATE TABLE IF NOT EXISTS reasoning_session_telemetry (
    session_id TEXT PRIMARY KEY,
    organization_id TEXT NOT NULL,
    engineer_id TEXT NOT NULL,
    started_at TEXT NOT NULL,
    telemetry_json TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_reasoning_telemetry_engineer ON reasoning_session_telemetry(engineer_id, started_at DESC);
CREATE TABLE IF NOT EXISTS customers (
    customer_id TEXT PRIMARY KEY,
    organization_id TEXT NOT NULL,
    status INTEGER NOT NULL,
    updated_at TEXT NOT NULL,
    customer_json TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_customers_organization ON customers(organization_id, status, updated_at DESC);
CREATE TABLE IF NOT EXISTS engineering_projects (
    project_id TEXT PRIMARY KEY,
    organization_id TEXT NOT NULL,
    customer_id TEXT NULL,
    active INTEGER NOT NULL,
    updated_at TEXT NOT NULL,
    project_json TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_projects_organization ON engineering_projects(organization_id, active, updated_at DESC);
CREATE INDEX IF NOT EXISTS ix_projects_customer ON engineering_projects(customer_id, updated_at DESC);
CREATE TABLE IF NOT EXISTS project_workbook_items (
    item_id TEXT PRIMARY KEY, organization_id TEXT NOT NULL, project_id TEXT NOT NULL,
    parent_item_id TEXT NULL, item_type INTEGER NOT NULL, item_status INTEGER NOT NULL,
    updated_at TEXT NOT NULL, item_json TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_workbook_project ON project_workbook_items(project_id, item_type, updated_at DESC);
CREATE TABLE IF NOT EXISTS engineering_sessions (
    session_id TEXT PRIMARY KEY,
    organization_id TEXT NOT NULL,
    engineer_id TEXT NOT NULL,
    checkout_id TEXT NOT NULL,
    customer_id TEXT NULL,
    project_id TEXT NULL,
    status INTEGER NOT NULL,
    started_at TEXT NOT NULL,
    ended_at TEXT NULL,
    session_json TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_sessions_organization ON engineering_sessions(organization_id, started_at DESC);
CREATE INDEX IF NOT EXISTS ix_sessions_engineer ON engineering_sessions(engineer_id, started_at DESC);
CREATE TABLE IF NOT EXISTS mission_reviews (
    review_id TEXT PRIMARY KEY,
    organization_id TEXT NOT NULL,
    engineer_id TEXT NOT NULL,
    mission_id TEXT NOT NULL,
    reviewed_at TEXT NOT NULL,
    review_json TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_reviews_mission ON mission_reviews(mission_id, reviewed_at DESC);
CREATE TABLE IF NOT EXISTS billing_records (
    billing_record_id TEXT PRIMARY KEY,
    organization_id TEXT NOT NULL,
    customer_id TEXT NULL,
    project_id TEXT NULL,
    session_id TEXT NOT NULL,
    created_at TEXT NOT NULL,
    billing_json TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_billing_organization ON billing_records(organization_id, created_at DESC);
CREATE INDEX IF NOT EXISTS ix_billing_customer ON billing_records(customer_id, created_at DESC);
CREATE TABLE IF NOT EXISTS engineering_modules (
    module_id TEXT PRIMARY KEY, organization_id TEXT NOT NULL, project_id TEXT NULL,
    status INTEGER NOT NULL, updated_at TEXT NOT NULL, module_json TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_modules_organization ON engineering_modules(organization_id, status, updated_at DESC);
CREATE TABLE IF NOT EXISTS module_knowledge (
    knowledge_id TEXT PRIMARY KEY, organization_id TEXT NOT NULL, module_id TEXT NOT NULL,
    kind INTEGER NOT NULL, recorded_at TEXT NOT NULL, knowledge_json TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_module_knowledge_module ON module_knowledge(module_id, recorded_at DESC);
CREATE TABLE IF NOT EXISTS module_release_candidates (
    release_candidate_id TEXT PRIMARY KEY, organization_id TEXT NOT NULL, module_id TEXT NOT NULL,
    mission_id TEXT NOT NULL, status INTEGER NOT NULL, updated_at TEXT NOT NULL, release_json TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_module_releases ON module_release_candidates(organization_id, module_id, updated_at DESC);
CREATE TABLE IF NOT EXISTS platform_compatibility_reviews (
    review_id TEXT PRIMARY KEY, organization_id TEXT NOT NULL, release_candidate_id TEXT NOT NULL,
    reviewer_engineer_id TEXT NOT NULL, reviewed_at TEXT NOT NULL, review_json TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_platform_reviews_release ON platform_compatibility_reviews(release_candidate_id, reviewed_at DESC);
CREATE TABLE IF NOT EXISTS legacy_authority_reviews (
    review_id TEXT PRIMARY KEY, engineer_id TEXT NOT NULL, mission_id TEXT NOT NULL,
    reviewed_at TEXT NOT NULL, review_json TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_legacy_authority_reviews_engineer ON legacy_authority_reviews(engineer_id, reviewed_at DESC);
""";
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns every workbook item of a project, grouped by numeric item type and newest first
    /// within each type. The filter is the project id alone; the organization is not checked.
    /// Values come from item_json, so the copied columns only drive this ordering, and an unknown
    /// project yields an empty list.
    /// </summary>
    public async Task<IReadOnlyList<ProjectWorkbookItem>> GetWorkbookAsync(Guid projectId, CancellationToken cancellationToken = default) { var values = new List<ProjectWorkbookItem>(); await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false); await using var command = connection.CreateCommand(); command.CommandText = "SELECT item_json FROM project_workbook_items WHERE project_id=$project ORDER BY item_type, updated_at DESC;"; command.Parameters.AddWithValue("$project", projectId.ToString("D")); await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false); while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) values.Add(Deserialize<ProjectWorkbookItem>(reader.GetString(0))); return values; }
    /// <summary>
    /// Returns default when no item has the id.
    /// </summary>
    public Task<ProjectWorkbookItem?> GetWorkbookItemAsync(Guid itemId, CancellationToken cancellationToken = default) => ReadByIdAsync<ProjectWorkbookItem>("project_workbook_items", "item_id", itemId, "item_json", cancellationToken);
    /// <summary>
    /// Upserts on item_id. On conflict the parent, type, status, timestamp and JSON are replaced,
    /// while organization_id and project_id keep their first-inserted values. If an item's JSON
    /// names a different project, GetWorkbookAsync still finds it by the stored project_id. A null
    /// ParentItemId is written as SQL NULL.
    /// </summary>
    public async Task UpsertWorkbookItemAsync(ProjectWorkbookItem item, CancellationToken cancellationToken = default) { await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false); await using var command = connection.CreateCommand(); command.CommandText = "INSERT INTO project_workbook_items(item_id,organization_id,project_id,parent_item_id,item_type,item_status,updated_at,item_json)\r\nVALUES($id,$organization,$project,$parent,$type,$status,$updated,$json)\r\nON CONFLICT(item_id) DO UPDATE SET parent_item_id=excluded.parent_item_id,item_type=excluded.item_type,\r\n    item_status=excluded.item_status,updated_at=excluded.updated_at,item_json=excluded.item_json;"; command.Parameters.AddWithValue("$id", item.ItemId.ToString("D")); command.Parameters.AddWithValue("$organization", item.OrganizationId.ToString("D")); command.Parameters.AddWithValue("$project", item.ProjectId.ToString("D")); command.Parameters.AddWithValue("$parent", (object?)item.ParentItemId?.ToString("D") ?? DBNull.Value); command.Parameters.AddWithValue("$type", (int)item.Type); command.Parameters.AddWithValue("$status", (int)item.Status); command.Parameters.AddWithValue("$updated", item.UpdatedAt.ToString("O")); command.Parameters.AddWithValue("$json", Serialize(item)); await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false); }

    /// <summary>
    /// Lists an engineer's missions, most recently updated first. By default archived missions are
    /// left out by comparing the stored state integer with MissionState.Archived; includeArchived
    /// returns them all.
    /// </summary>
    public async Task<IReadOnlyList<EngineerMission>> GetMissionsAsync(Guid engineerId, bool includeArchived = false, CancellationToken cancellationToken = default)
    {
        var values = new List<EngineerMission>();
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // Uses two fixed SQL texts rather than a conditional clause, so $archived is bound only
        // when the second text needs it.
        command.CommandText = includeArchived
            ? "SELECT mission_json FROM engineer_missions WHERE engineer_id = $engineerId ORDER BY updated_at DESC;"
            : "SELECT mission_json FROM engineer_missions WHERE engineer_id = $engineerId AND state <> $archived ORDER BY updated_at DESC;";
        command.Parameters.AddWithValue("$engineerId", engineerId.ToString());
        if (!includeArchived) command.Parameters.AddWithValue("$archived", (int)MissionState.Archived);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) values.Add(Deserialize<EngineerMission>(reader.GetString(0)));
        return values;
    }

    public async Task<EngineerMission?> GetMissionAsync(Guid missionId, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT mission_json FROM engineer_missions WHERE mission_id = $missionId;";
        command.Parameters.AddWithValue("$missionId", missionId.ToString());
        // ExecuteScalarAsync gives null when no row exists, which fails the string pattern and
        // returns null.
        return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is string json ? Deserialize<EngineerMission>(json) : null;
    }

    /// <summary>
    /// Upserts a mission. On conflict only state, updated_at and mission_json change, and
    /// organization_id and engineer_id stay as first inserted. GetMissionsAsync therefore keeps
    /// filtering by the original engineer even if the new JSON names another.
    /// </summary>
    public async Task UpsertMissionAsync(EngineerMission mission, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = """
INSERT INTO engineer_missions (mission_id, organization_id, engineer_id, state, updated_at, mission_json)
VALUES ($id, $organizationId, $engineerId, $state, $updatedAt, $json)
ON CONFLICT(mission_id) DO UPDATE SET
    state = excluded.state, updated_at = excluded.updated_at, mission_json = excluded.mission_json;
""";
        command.Parameters.AddWithValue("$id", mission.MissionId.ToString());
        command.Parameters.AddWithValue("$organizationId", mission.OrganizationId.ToString());
        command.Parameters.AddWithValue("$engineerId", mission.EngineerId.ToString());
        // The state is stored as the enum's integer, which GetMissionsAsync compares with
        // Archived, so renumbering the enum changes which stored rows count as archived.
        command.Parameters.AddWithValue("$state", (int)mission.State);
        // "O" keeps the offset and fractional seconds. ORDER BY updated_at sorts these strings as
        // text, which is chronological when the stored values share one offset.
        command.Parameters.AddWithValue("$updatedAt", mission.UpdatedAt.ToString("O"));
        command.Parameters.AddWithValue("$json", Serialize(mission));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns at most limit timeline entries (200 by default), newest by occurred_at.
    /// </summary>
    public Task<IReadOnlyList<EngineerTimelineEntry>> GetTimelineAsync(Guid engineerId, int limit = 200, CancellationToken cancellationToken = default) => ReadListAsync<EngineerTimelineEntry>("engineer_timeline", "entry_json", "occurred_at", engineerId, limit, cancellationToken);
    /// <summary>
    /// Appends through insert-or-ignore with entry_type copied as an integer. Reusing an entry id
    /// leaves the first entry in place without raising an error.
    /// </summary>
    public Task AppendTimelineAsync(EngineerTimelineEntry entry, CancellationToken cancellationToken = default) => InsertEventAsync("engineer_timeline", "entry_id", entry.EntryId, entry.OrganizationId, entry.EngineerId, "entry_type", (int)entry.Type, "occurred_at", entry.OccurredAt, "entry_json", Serialize(entry), cancellationToken);
    /// <summary>
    /// Each engineer has at most one working session because engineer_id is the primary key;
    /// returns null when none has been saved.
    /// </summary>
    public async Task<EngineerWorkingSession?> GetSessionAsync(Guid engineerId, CancellationToken cancellationToken = default) { await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false); await using var command = connection.CreateCommand(); command.CommandText = "SELECT session_json FROM engineer_working_sessions WHERE engineer_id = $engineerId;"; command.Parameters.AddWithValue("$engineerId", engineerId.ToString()); return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is string json ? Deserialize<EngineerWorkingSession>(json) : null; }
    /// <summary>
    /// Upserts keyed by engineer, so saving a new session overwrites the previous state, timestamp
    /// and JSON, while organization_id stays from the first save.
    /// </summary>
    public async Task SaveSessionAsync(EngineerWorkingSession session, CancellationToken cancellationToken = default) { await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false); await using var command = connection.CreateCommand(); command.CommandText = "INSERT INTO engineer_working_sessions (engineer_id, organization_id, state, updated_at, session_json)\r\nVALUES ($engineerId, $organizationId, $state, $updatedAt, $json)\r\nON CONFLICT(engineer_id) DO UPDATE SET\r\n    state = excluded.state, updated_at = excluded.updated_at, session_json = excluded.session_json;"; command.Parameters.AddWithValue("$engineerId", session.EngineerId.ToString()); command.Parameters.AddWithValue("$organizationId", session.OrganizationId.ToString()); command.Parameters.AddWithValue("$state", (int)session.State); command.Parameters.AddWithValue("$updatedAt", session.UpdatedAt.ToString("O")); command.Parameters.AddWithValue("$json", Serialize(session)); await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false); }
    /// <summary>
    /// Returns journal entries newest by recorded_at, up to limit (200 by default).
    /// </summary>
    public Task<IReadOnlyList<EngineeringJournalEntry>> GetEntriesAsync(Guid engineerId, int limit = 200, CancellationToken cancellationToken = default) => ReadListAsync<EngineeringJournalEntry>("engineering_journal", "entry_json", "recorded_at", engineerId, limit, cancellationToken);
    /// <summary>
    /// Passes null as the value column, so InsertEventAsync writes no type column, since the
    /// journal table has none. A duplicate entry id is ignored.
    /// </summary>
    public Task AppendAsync(EngineeringJournalEntry entry, CancellationToken cancellationToken = default) => InsertEventAsync("engineering_journal", "entry_id", entry.EntryId, entry.OrganizationId, entry.EngineerId, null, null, "recorded_at", entry.RecordedAt, "entry_json", Serialize(entry), cancellationToken);
    /// <summary>
    /// Returns all intelligence facts for the engineer, newest verified first, up to 500 by
    /// default, with no filter on fact type.
    /// </summary>
    public Task<IReadOnlyList<VerifiedIntelligenceFact>> GetFactsAsync(Guid engineerId, int limit = 500, CancellationToken cancellationToken = default) => ReadListAsync<VerifiedIntelligenceFact>("operational_intelligence", "fact_json", "verified_at", engineerId, limit, cancellationToken);
    /// <summary>
    /// Builds the engineer's working fact set. Knowledge and decision facts are always candidates.
    /// A progress fact joins only when the journal entry named by its sourceEventId exists for the
    /// same engineer and organization and that entry's recordedBy ends with the suffix in the LIKE
    /// pattern. The json_extract paths use the camelCase names written by the Web serializer. Rows
    /// come sorted by verified_at descending, with fact_id breaking ties so equal timestamps keep a
    /// stable order.
    /// </summary>
    public async Task<IReadOnlyList<VerifiedIntelligenceFact>> GetWorkingFactsAsync(Guid engineerId, CancellationToken cancellationToken = default) { await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false); await using var command = connection.CreateCommand(); command.CommandText = "SELECT i.fact_json FROM operational_intelligence i\r\nWHERE i.engineer_id=$id AND (i.fact_type IN ($knowledge,$decision) OR\r\n  (i.fact_type=$progress AND EXISTS (\r\n    SELECT 1 FROM engineering_journal j WHERE j.entry_id=json_extract(i.fact_json,'$.sourceEventId')\r\n      AND j.engineer_id=i.engineer_id AND j.organization_id=i.organization_id\r\n      AND json_extract(j.entry_json,'$.recordedBy') LIKE '% through Forge Connect')))\r\nORDER BY i.verified_at DESC,i.fact_id;"; command.Parameters.AddWithValue("$id", engineerId.ToString()); command.Parameters.AddWithValue("$knowledge", (int)EngineeringFactType.Knowledge); command.Parameters.AddWithValue("$decision", (int)EngineeringFactType.Decision); command.Parameters.AddWithValue("$progress", (int)EngineeringFactType.Progress); var values = new List<VerifiedIntelligenceFact>(); await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false); while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) { var fact = Deserialize<VerifiedIntelligenceFact>(reader.GetString(0));
        // Progress facts are returned as copies with MemoryClassification and Evidence replaced,
        // and the stored row is unchanged. The new evidence points to the full fact and its source
        // journal entry, using the same collection names that EvidenceTable accepts.
        // AppendFactAsync rejects a non-null MemoryClassification, so these copies cannot be
        // appended back unchanged.
        values.Add(fact.Type == EngineeringFactType.Progress ? fact with { MemoryClassification = "legacy-explicit-forge-connect-promotion", Evidence = $"Legacy explicit Forge Connect assertion. Full original evidence: intelligence/{fact.FactId}; source journal/{fact.SourceEventId}. Retrieve on demand." } : fact); }
    // The filtered and projected list is passed to WorkingKnowledgePolicy.SelectCurrent, and its
    // result is what callers receive.
    return Forge.Operations.Abstractions.WorkingKnowledgePolicy.SelectCurrent(values); }
    /// <summary>
    /// Appends a verified fact after checking replacement rules. A plain fact goes straight to the
    /// insert. A revocation or a fact listing superseded ids must pass the checks below, and every
    /// superseded fact must already be stored for the same engineer and organization. A reused fact
    /// id is then ignored by insert-or-ignore.
    /// </summary>
    public async Task AppendFactAsync(VerifiedIntelligenceFact fact, CancellationToken cancellationToken = default)
    {
        // MemoryClassification is set only by the read projection in GetWorkingFactsAsync. An
        // incoming fact carrying it throws before anything is read or written.
        if (fact.MemoryClassification != null) throw new InvalidOperationException("Memory classification is a read-only compatibility projection.");
        // A null list is treated as empty, so the checks below never see null.
        var supersedes = fact.SupersedesFactIds ?? [];
        if (fact.IsRevocation || supersedes.Count > 0)
        {
            // Either trigger brings the full rule set. The fact must pass
            // WorkingKnowledgePolicy.IsDurable, list at least one superseded id, carry non-blank
            // evidence and a non-empty SourceEventId, not list itself, and list no id twice. A
            // revocation with an empty list therefore throws. Example: supersedes [A, A] has one
            // distinct id against a count of two and throws.
            if (!WorkingKnowledgePolicy.IsDurable(fact) || supersedes.Count == 0 || string.IsNullOrWhiteSpace(fact.Evidence) || fact.SourceEventId == Guid.Empty ||
                supersedes.Contains(fact.FactId) || supersedes.Distinct().Count() != supersedes.Count)
                throw new InvalidOperationException("Knowledge replacement/revocation requires explicit unique prior facts and source-attributed evidence.");
            // Each superseded id is read separately, each on its own connection through
            // ReadByIdAsync.
            foreach (var previous in supersedes)
            {
                var prior = await ReadByIdAsync<VerifiedIntelligenceFact>("operational_intelligence", "fact_id", previous, "fact_json", cancellationToken).ConfigureAwait(false);
                // A missing prior fact, or one stored under another engineer or organization,
                // throws, and no row is written for the new fact.
                if (prior == null || prior.EngineerId != fact.EngineerId || prior.OrganizationId != fact.OrganizationId)
                    throw new InvalidOperationException("Cannot supersede missing facts or cross an organization/engineer boundary.");
            }
        }
        // The fact_type integer is copied to its column, which GetWorkingFactsAsync filters on.
        await InsertEventAsync("operational_intelligence", "fact_id", fact.FactId, fact.OrganizationId, fact.EngineerId, "fact_type", (int)fact.Type, "verified_at", fact.VerifiedAt, "fact_json", Serialize(fact), cancellationToken).ConfigureAwait(false);
    }
    /// <summary>
    /// The current snapshot is the one with the highest version for the engineer, not the latest
    /// rebuilt_at. Returns null when none exist.
    /// </summary>
    public async Task<OperationalMemorySnapshot?> GetCurrentAsync(Guid engineerId, CancellationToken cancellationToken = default) { await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false); await using var command = connection.CreateCommand(); command.CommandText = "SELECT snapshot_json FROM operational_memory_snapshots WHERE engineer_id = $engineerId ORDER BY version DESC LIMIT 1;"; command.Parameters.AddWithValue("$engineerId", engineerId.ToString()); return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is string json ? Deserialize<OperationalMemorySnapshot>(json) : null; }
    /// <summary>
    /// History is ordered by rebuilt_at rather than version, so its first item can differ from
    /// GetCurrentAsync's choice when the two orders disagree.
    /// </summary>
    public Task<IReadOnlyList<OperationalMemorySnapshot>> GetHistoryAsync(Guid engineerId, int limit = 100, CancellationToken cancellationToken = default) => ReadListAsync<OperationalMemorySnapshot>("operational_memory_snapshots", "snapshot_json", "rebuilt_at", engineerId, limit, cancellationToken);
    /// <summary>
    /// A plain insert, so a repeated snapshot_id breaks the primary key and throws SqliteException,
    /// unlike the insert-or-ignore appends. Version is taken from the snapshot as given; nothing
    /// here checks that it increases.
    /// </summary>
    public async Task SaveSnapshotAsync(OperationalMemorySnapshot snapshot, CancellationToken cancellationToken = default) { await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false); await using var command = connection.CreateCommand(); command.CommandText = "INSERT INTO operational_memory_snapshots\r\n    (snapshot_id, organization_id, engineer_id, version, rebuilt_at, snapshot_json)\r\nVALUES ($id, $organizationId, $engineerId, $version, $rebuiltAt, $json);"; command.Parameters.AddWithValue("$id", snapshot.SnapshotId.ToString()); command.Parameters.AddWithValue("$organizationId", snapshot.OrganizationId.ToString()); command.Parameters.AddWithValue("$engineerId", snapshot.EngineerId.ToString()); command.Parameters.AddWithValue("$version", snapshot.Version); command.Parameters.AddWithValue("$rebuiltAt", snapshot.RebuiltAt.ToString("O")); command.Parameters.AddWithValue("$json", Serialize(snapshot)); await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false); }
    /// <summary>
    /// Telemetry is keyed by session id, so a second append for the same session is ignored and the
    /// first record stays.
    /// </summary>
    public Task AppendAsync(ReasoningSessionTelemetry telemetry, CancellationToken cancellationToken = default) => InsertEventAsync("reasoning_session_telemetry", "session_id", telemetry.SessionId, telemetry.OrganizationId, telemetry.EngineerId, null, null, "started_at", telemetry.StartedAt, "telemetry_json", Serialize(telemetry), cancellationToken);
    /// <summary>
    /// Returns the most recent telemetry by started_at, 50 rows by default.
    /// </summary>
    public Task<IReadOnlyList<ReasoningSessionTelemetry>> GetRecentAsync(Guid engineerId, int limit = 50, CancellationToken cancellationToken = default) => ReadListAsync<ReasoningSessionTelemetry>("reasoning_session_telemetry", "telemetry_json", "started_at", engineerId, limit, cancellationToken);
    /// <summary>
    /// Returns all customers of an organization, newest updated first, with no row limit and no
    /// status filter.
    /// </summary>
    public Task<IReadOnlyList<CustomerAccount>> GetCustomersAsync(Guid organizationId, CancellationToken cancellationToken = default) => ReadOrganizationListAsync<CustomerAccount>("customers", "customer_json", "updated_at", organizationId, cancellationToken);
    /// <summary>
    /// Matches on id only, without checking the organization, and returns null when absent.
    /// </summary>
    public Task<CustomerAccount?> GetCustomerAsync(Guid customerId, CancellationToken cancellationToken = default) => ReadByIdAsync<CustomerAccount>("customers", "customer_id", customerId, "customer_json", cancellationToken);
    /// <summary>
    /// Upserts on customer_id: status, timestamp and JSON are replaced, and organization_id stays
    /// as first stored.
    /// </summary>
    public async Task UpsertCustomerAsync(CustomerAccount customer, CancellationToken cancellationToken = default) { await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false); await using var command = connection.CreateCommand(); command.CommandText = "INSERT INTO customers (customer_id, organization_id, status, updated_at, customer_json)\r\nVALUES ($id, $organizationId, $status, $updatedAt, $json)\r\nON CONFLICT(customer_id) DO UPDATE SET\r\n    status = excluded.status, updated_at = excluded.updated_at, customer_json = excluded.customer_json;"; command.Parameters.AddWithValue("$id", customer.CustomerId.ToString("D")); command.Parameters.AddWithValue("$organizationId", customer.OrganizationId.ToString("D")); command.Parameters.AddWithValue("$status", (int)customer.Status); command.Parameters.AddWithValue("$updatedAt", customer.UpdatedAt.ToString("O")); command.Parameters.AddWithValue("$json", Serialize(customer)); await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false); }
    /// <summary>
    /// Returns all of an organization's projects by updated_at, active and inactive alike.
    /// </summary>
    public Task<IReadOnlyList<EngineeringProject>> GetProjectsAsync(Guid organizationId, CancellationToken cancellationToken = default) => ReadOrganizationListAsync<EngineeringProject>("engineering_projects", "project_json", "updated_at", organizationId, cancellationToken);
    public Task<EngineeringProject?> GetProjectAsync(Guid projectId, CancellationToken cancellationToken = default) => ReadByIdAsync<EngineeringProject>("engineering_projects", "project_id", projectId, "project_json", cancellationToken);
    /// <summary>
    /// Active is stored as 1 unless it is exactly false, and an absent customer becomes SQL NULL.
    /// On conflict the customer, active flag, timestamp and JSON are replaced, and organization_id
    /// stays as first inserted.
    /// </summary>
    public async Task UpsertProjectAsync(EngineeringProject project, CancellationToken cancellationToken = default) { await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false); await using var command = connection.CreateCommand(); command.CommandText = "INSERT INTO engineering_projects (project_id, organization_id, customer_id, active, updated_at, project_json)\r\nVALUES ($id, $organizationId, $customerId, $active, $updatedAt, $json)\r\nON CONFLICT(project_id) DO UPDATE SET\r\n    customer_id = excluded.customer_id, active = excluded.active,\r\n    updated_at = excluded.updated_at, project_json = excluded.project_json;"; command.Parameters.AddWithValue("$id", project.ProjectId.ToString("D")); command.Parameters.AddWithValue("$organizationId", project.OrganizationId.ToString("D")); command.Parameters.AddWithValue("$customerId", (object?)project.CustomerId?.ToString("D") ?? DBNull.Value); command.Parameters.AddWithValue("$active", project.Active != false ? 1 : 0); command.Parameters.AddWithValue("$updatedAt", project.UpdatedAt.ToString("O")); command.Parameters.AddWithValue("$json", Serialize(project)); await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false); }
    /// <summary>
    /// Returns an organization's sessions, optionally narrowed to one engineer, newest started
    /// first, with no limit. The engineer parameter is bound only when the second SQL text uses it.
    /// </summary>
    public async Task<IReadOnlyList<EngineeringSessionRecord>> GetSessionsAsync(Guid organizationId, Guid? engineerId = null, CancellationToken cancellationToken = default) { var values = new List<EngineeringSessionRecord>(); await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false); await using var command = connection.CreateCommand(); command.CommandText = engineerId == null ? "SELECT session_json FROM engineering_sessions WHERE organization_id = $organizationId ORDER BY started_at DESC;" : "SELECT session_json FROM engineering_sessions WHERE organization_id = $organizationId AND engineer_id = $engineerId ORDER BY started_at DESC;"; command.Parameters.AddWithValue("$organizationId", organizationId.ToString("D")); if (engineerId != null) command.Parameters.AddWithValue("$engineerId", engineerId.Value.ToString("D")); await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false); while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) values.Add(Deserialize<EngineeringSessionRecord>(reader.GetString(0))); return values; }
    /// <summary>
    /// Matches on session id only and returns null when absent.
    /// </summary>
    public Task<EngineeringSessionRecord?> GetSessionRecordAsync(Guid sessionId, CancellationToken cancellationToken = default) => ReadByIdAsync<EngineeringSessionRecord>("engineering_sessions", "session_id", sessionId, "session_json", cancellationToken);
    /// <summary>
    /// Upserts keyed by session id. On conflict only status, ended_at and JSON change, while
    /// engineer, checkout, customer, project and started_at keep their first values.
    /// GetSessionsAsync therefore filters and sorts by those original values. A nullable customer,
    /// project or end time is stored as SQL NULL.
    /// </summary>
    public async Task UpsertSessionAsync(EngineeringSessionRecord session, CancellationToken cancellationToken = default) { await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false); await using var command = connection.CreateCommand(); command.CommandText = "INSERT INTO engineering_sessions\r\n    (session_id, organization_id, engineer_id, checkout_id, customer_id, project_id, status, started_at, ended_at, session_json)\r\nVALUES ($id, $organizationId, $engineerId, $checkoutId, $customerId, $projectId, $status, $startedAt, $endedAt, $json)\r\nON CONFLICT(session_id) DO UPDATE SET\r\n    status = excluded.status, ended_at = excluded.ended_at, session_json = excluded.session_json;"; command.Parameters.AddWithValue("$id", session.SessionId.ToString("D")); command.Parameters.AddWithValue("$organizationId", session.OrganizationId.ToString("D")); command.Parameters.AddWithValue("$engineerId", session.EngineerId.ToString("D")); command.Parameters.AddWithValue("$checkoutId", session.CheckoutId.ToString("D")); command.Parameters.AddWithValue("$customerId", (object?)session.CustomerId?.ToString("D") ?? DBNull.Value); command.Parameters.AddWithValue("$projectId", (object?)session.ProjectId?.ToString("D") ?? DBNull.Value); command.Parameters.AddWithValue("$status", (int)session.Status); command.Parameters.AddWithValue("$startedAt", session.StartedAt.ToString("O")); command.Parameters.AddWithValue("$endedAt", (object?)session.EndedAt?.ToString("O") ?? DBNull.Value); command.Parameters.AddWithValue("$json", Serialize(session)); await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false); }
    /// <summary>
    /// Returns all reviews of one mission, newest first, without a limit.
    /// </summary>
    public async Task<IReadOnlyList<MissionReview>> GetReviewsAsync(Guid missionId, CancellationToken cancellationToken = default) { var values = new List<MissionReview>(); await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false); await using var command = connection.CreateCommand(); command.CommandText = "SELECT review_json FROM mission_reviews WHERE mission_id = $missionId ORDER BY reviewed_at DESC;"; command.Parameters.AddWithValue("$missionId", missionId.ToString("D")); await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false); while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) values.Add(Deserialize<MissionReview>(reader.GetString(0))); return values; }
    /// <summary>
    /// Append-only: insert-or-ignore keeps the first review stored under an id and drops later ones
    /// without error.
    /// </summary>
    public async Task AppendReviewAsync(MissionReview review, CancellationToken cancellationToken = default) { await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false); await using var command = connection.CreateCommand(); command.CommandText = "INSERT OR IGNORE INTO mission_reviews\r\n    (review_id, organization_id, engineer_id, mission_id, reviewed_at, review_json)\r\nVALUES ($id, $organizationId, $engineerId, $missionId, $reviewedAt, $json);"; command.Parameters.AddWithValue("$id", review.ReviewId.ToString("D")); command.Parameters.AddWithValue("$organizationId", review.OrganizationId.ToString("D")); command.Parameters.AddWithValue("$engineerId", review.EngineerId.ToString("D")); command.Parameters.AddWithValue("$missionId", review.MissionId.ToString("D")); command.Parameters.AddWithValue("$reviewedAt", review.ReviewedAt.ToString("O")); command.Parameters.AddWithValue("$json", Serialize(review)); await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false); }
    /// <summary>
    /// Returns an organization's billing records, optionally for one customer. With a customerId,
    /// records whose customer_id is NULL never match, because NULL fails equality.
    /// </summary>
    public async Task<IReadOnlyList<BillingRecord>> GetBillingAsync(Guid organizationId, Guid? customerId = null, CancellationToken cancellationToken = default) { var values = new List<BillingRecord>(); await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false); await using var command = connection.CreateCommand(); command.CommandText = customerId == null ? "SELECT billing_json FROM billing_records WHERE organization_id = $organizationId ORDER BY created_at DESC;" : "SELECT billing_json FROM billing_records WHERE organization_id = $organizationId AND customer_id = $customerId ORDER BY created_at DESC;"; command.Parameters.AddWithValue("$organizationId", organizationId.ToString("D")); if (customerId != null) command.Parameters.AddWithValue("$customerId", customerId.Value.ToString("D")); await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false); while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) values.Add(Deserialize<BillingRecord>(reader.GetString(0))); return values; }
    /// <summary>
    /// Insert-or-ignore: a repeated billing record id leaves the first record unchanged, so a
    /// retried write creates no second row.
    /// </summary>
    public async Task AppendBillingAsync(BillingRecord billing, CancellationToken cancellationToken = default) { await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false); await using var command = connection.CreateCommand(); command.CommandText = "INSERT OR IGNORE INTO billing_records\r\n    (billing_record_id, organization_id, customer_id, project_id, session_id, created_at, billing_json)\r\nVALUES ($id, $organizationId, $customerId, $projectId, $sessionId, $createdAt, $json);"; command.Parameters.AddWithValue("$id", billing.BillingRecordId.ToString("D")); command.Parameters.AddWithValue("$organizationId", billing.OrganizationId.ToString("D")); command.Parameters.AddWithValue("$customerId", (object?)billing.CustomerId?.ToString("D") ?? DBNull.Value); command.Parameters.AddWithValue("$projectId", (object?)billing.ProjectId?.ToString("D") ?? DBNull.Value); command.Parameters.AddWithValue("$sessionId", billing.SessionId.ToString("D")); command.Parameters.AddWithValue("$createdAt", billing.CreatedAt.ToString("O")); command.Parameters.AddWithValue("$json", Serialize(billing)); await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false); }
    /// <summary>
    /// Returns an organization's modules, newest updated first.
    /// </summary>
    public Task<IReadOnlyList<EngineeringModule>> GetModulesAsync(Guid organizationId, CancellationToken cancellationToken = default) => ReadOrganizationListAsync<EngineeringModule>("engineering_modules", "module_json", "updated_at", organizationId, cancellationToken);
    public Task<EngineeringModule?> GetModuleAsync(Guid moduleId, CancellationToken cancellationToken = default) => ReadByIdAsync<EngineeringModule>("engineering_modules", "module_id", moduleId, "module_json", cancellationToken);
    /// <summary>
    /// Upserts on module_id: the project link, status, timestamp and JSON are replaced, and
    /// organization_id is kept. A null ProjectId becomes SQL NULL.
    /// </summary>
    public async Task UpsertModuleAsync(EngineeringModule module, CancellationToken cancellationToken = default){await using var connection=await OpenAsync(cancellationToken).ConfigureAwait(false);await using var command=connection.CreateCommand();command.CommandText="INSERT INTO engineering_modules(module_id,organization_id,project_id,status,updated_at,module_json)\nVALUES($id,$organization,$project,$status,$updated,$json)\nON CONFLICT(module_id) DO UPDATE SET project_id=excluded.project_id,status=excluded.status,\n    updated_at=excluded.updated_at,module_json=excluded.module_json;";command.Parameters.AddWithValue("$id",module.ModuleId.ToString("D"));command.Parameters.AddWithValue("$organization",module.OrganizationId.ToString("D"));command.Parameters.AddWithValue("$project",(object?)module.ProjectId?.ToString("D")??DBNull.Value);command.Parameters.AddWithValue("$status",(int)module.Status);command.Parameters.AddWithValue("$updated",module.UpdatedAt.ToString("O"));command.Parameters.AddWithValue("$json",Serialize(module));await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);}
    /// <summary>
    /// Returns one module's knowledge entries, newest recorded first. The filter is the module id
    /// alone.
    /// </summary>
    public async Task<IReadOnlyList<ModuleKnowledgeEntry>> GetModuleKnowledgeAsync(Guid moduleId, CancellationToken cancellationToken = default){var values=new List<ModuleKnowledgeEntry>();await using var connection=await OpenAsync(cancellationToken).ConfigureAwait(false);await using var command=connection.CreateCommand();command.CommandText="SELECT knowledge_json FROM module_knowledge WHERE module_id=$id ORDER BY recorded_at DESC;";command.Parameters.AddWithValue("$id",moduleId.ToString("D"));await using var reader=await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);while(await reader.ReadAsync(cancellationToken).ConfigureAwait(false))values.Add(Deserialize<ModuleKnowledgeEntry>(reader.GetString(0)));return values;}
    /// <summary>
    /// Insert-or-ignore on knowledge_id, with the kind stored as the enum's integer.
    /// </summary>
    public async Task AppendModuleKnowledgeAsync(ModuleKnowledgeEntry entry, CancellationToken cancellationToken = default){await using var connection=await OpenAsync(cancellationToken).ConfigureAwait(false);await using var command=connection.CreateCommand();command.CommandText="INSERT OR IGNORE INTO module_knowledge(knowledge_id,organization_id,module_id,kind,recorded_at,knowledge_json) VALUES($id,$organization,$module,$kind,$recorded,$json);";command.Parameters.AddWithValue("$id",entry.KnowledgeId.ToString("D"));command.Parameters.AddWithValue("$organization",entry.OrganizationId.ToString("D"));command.Parameters.AddWithValue("$module",entry.ModuleId.ToString("D"));command.Parameters.AddWithValue("$kind",(int)entry.Kind);command.Parameters.AddWithValue("$recorded",entry.RecordedAt.ToString("O"));command.Parameters.AddWithValue("$json",Serialize(entry));await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);}
    /// <summary>
    /// Returns an organization's release candidates, optionally for one module, newest updated
    /// first, binding $module only when it is used.
    /// </summary>
    public async Task<IReadOnlyList<ModuleReleaseCandidate>> GetReleaseCandidatesAsync(Guid organizationId, Guid? moduleId = null, CancellationToken cancellationToken = default){var values=new List<ModuleReleaseCandidate>();await using var connection=await OpenAsync(cancellationToken).ConfigureAwait(false);await using var command=connection.CreateCommand();command.CommandText=moduleId==null?"SELECT release_json FROM module_release_candidates WHERE organization_id=$organization ORDER BY updated_at DESC;":"SELECT release_json FROM module_release_candidates WHERE organization_id=$organization AND module_id=$module ORDER BY updated_at DESC;";command.Parameters.AddWithValue("$organization",organizationId.ToString("D"));if(moduleId!=null)command.Parameters.AddWithValue("$module",moduleId.Value.ToString("D"));await using var reader=await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);while(await reader.ReadAsync(cancellationToken).ConfigureAwait(false))values.Add(Deserialize<ModuleReleaseCandidate>(reader.GetString(0)));return values;}
    public Task<ModuleReleaseCandidate?> GetReleaseCandidateAsync(Guid releaseCandidateId, CancellationToken cancellationToken = default) => ReadByIdAsync<ModuleReleaseCandidate>("module_release_candidates","release_candidate_id",releaseCandidateId,"release_json",cancellationToken);
    /// <summary>
    /// On conflict only status, updated_at and JSON change. The module and mission columns keep
    /// their first values, so the module filter in GetReleaseCandidatesAsync uses the original
    /// module.
    /// </summary>
    public async Task UpsertReleaseCandidateAsync(ModuleReleaseCandidate release, CancellationToken cancellationToken = default){await using var connection=await OpenAsync(cancellationToken).ConfigureAwait(false);await using var command=connection.CreateCommand();command.CommandText="INSERT INTO module_release_candidates(release_candidate_id,organization_id,module_id,mission_id,status,updated_at,release_json)\nVALUES($id,$organization,$module,$mission,$status,$updated,$json)\nON CONFLICT(release_candidate_id) DO UPDATE SET status=excluded.status,updated_at=excluded.updated_at,release_json=excluded.release_json;";command.Parameters.AddWithValue("$id",release.ReleaseCandidateId.ToString("D"));command.Parameters.AddWithValue("$organization",release.OrganizationId.ToString("D"));command.Parameters.AddWithValue("$module",release.ModuleId.ToString("D"));command.Parameters.AddWithValue("$mission",release.MissionId.ToString("D"));command.Parameters.AddWithValue("$status",(int)release.Status);command.Parameters.AddWithValue("$updated",release.UpdatedAt.ToString("O"));command.Parameters.AddWithValue("$json",Serialize(release));await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);}
    /// <summary>
    /// Returns the platform reviews of one release candidate, newest first, with no limit.
    /// </summary>
    public async Task<IReadOnlyList<PlatformCompatibilityReview>> GetPlatformReviewsAsync(Guid releaseCandidateId, CancellationToken cancellationToken = default){var values=new List<PlatformCompatibilityReview>();await using var connection=await OpenAsync(cancellationToken).ConfigureAwait(false);await using var command=connection.CreateCommand();command.CommandText="SELECT review_json FROM platform_compatibility_reviews WHERE release_candidate_id=$id ORDER BY reviewed_at DESC;";command.Parameters.AddWithValue("$id",releaseCandidateId.ToString("D"));await using var reader=await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);while(await reader.ReadAsync(cancellationToken).ConfigureAwait(false))values.Add(Deserialize<PlatformCompatibilityReview>(reader.GetString(0)));return values;}
    /// <summary>
    /// Insert-or-ignore on review_id, so a repeated review is dropped without error.
    /// </summary>
    public async Task AppendPlatformReviewAsync(PlatformCompatibilityReview review, CancellationToken cancellationToken = default){await using var connection=await OpenAsync(cancellationToken).ConfigureAwait(false);await using var command=connection.CreateCommand();command.CommandText="INSERT OR IGNORE INTO platform_compatibility_reviews(review_id,organization_id,release_candidate_id,reviewer_engineer_id,reviewed_at,review_json) VALUES($id,$organization,$release,$reviewer,$reviewed,$json);";command.Parameters.AddWithValue("$id",review.ReviewId.ToString("D"));command.Parameters.AddWithValue("$organization",review.OrganizationId.ToString("D"));command.Parameters.AddWithValue("$release",review.ReleaseCandidateId.ToString("D"));command.Parameters.AddWithValue("$reviewer",review.ReviewerEngineerId.ToString("D"));command.Parameters.AddWithValue("$reviewed",review.ReviewedAt.ToString("O"));command.Parameters.AddWithValue("$json",Serialize(review));await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);}
    /// <summary>
    /// Every review of the engineer, newest first; the negative limit reads them all.
    /// </summary>
    public Task<IReadOnlyList<LegacyAuthorityReview>> GetAuthorityReviewsAsync(Guid engineerId, CancellationToken ct = default) => ReadListAsync<LegacyAuthorityReview>("legacy_authority_reviews", "review_json", "reviewed_at", engineerId, -1, ct);
    /// <summary>
    /// Append-only: a repeated review id is silently ignored.
    /// </summary>
    public async Task AppendAuthorityReviewAsync(LegacyAuthorityReview review, CancellationToken ct = default){await using var connection=await OpenAsync(ct).ConfigureAwait(false);await using var command=connection.CreateCommand();command.CommandText="INSERT OR IGNORE INTO legacy_authority_reviews(review_id,engineer_id,mission_id,reviewed_at,review_json) VALUES($id,$engineer,$mission,$reviewed,$json);";command.Parameters.AddWithValue("$id",review.ReviewId.ToString("D"));command.Parameters.AddWithValue("$engineer",review.EngineerId.ToString());command.Parameters.AddWithValue("$mission",review.MissionId.ToString("D"));command.Parameters.AddWithValue("$reviewed",review.ReviewedAt.ToString("O"));command.Parameters.AddWithValue("$json",Serialize(review));await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);}

    /// <summary>
    /// Shared reader for engineer-scoped lists. It filters by engineer id only and sorts by the
    /// given date column, newest first. The limit is bound as a parameter: SQLite treats a negative
    /// LIMIT as no limit, and 0 returns an empty list. Table and column names are interpolated from
    /// the callers' fixed strings.
    /// </summary>
    private async Task<IReadOnlyList<T>> ReadListAsync<T>(string table, string jsonColumn, string dateColumn, Guid engineerId, int limit, CancellationToken cancellationToken)
    {
        var values = new List<T>();
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = $"SELECT {jsonColumn} FROM {table} WHERE engineer_id = $engineerId ORDER BY {dateColumn} DESC LIMIT $limit;";
        // Guid.ToString() and ToString("D") give the same hyphenated form, so ids written in
        // either style match here.
        command.Parameters.AddWithValue("$engineerId", engineerId.ToString());
        command.Parameters.AddWithValue("$limit", limit);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) values.Add(Deserialize<T>(reader.GetString(0)));
        return values;
    }

    /// <summary>
    /// Organization-scoped list reader with no LIMIT; it returns every matching row, newest by the
    /// given date column.
    /// </summary>
    private async Task<IReadOnlyList<T>> ReadOrganizationListAsync<T>(string table, string jsonColumn, string dateColumn, Guid organizationId, CancellationToken cancellationToken)
    {
        var values = new List<T>();
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = $"SELECT {jsonColumn} FROM {table} WHERE organization_id = $organizationId ORDER BY {dateColumn} DESC;";
        command.Parameters.AddWithValue("$organizationId", organizationId.ToString("D"));
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) values.Add(Deserialize<T>(reader.GetString(0)));
        return values;
    }

    /// <summary>
    /// Primary-key lookup shared by the single-record getters. It returns default when no row
    /// matches and compares only the id, leaving organization and engineer scope to callers.
    /// </summary>
    private async Task<T?> ReadByIdAsync<T>(string table, string idColumn, Guid id, string jsonColumn, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = $"SELECT {jsonColumn} FROM {table} WHERE {idColumn} = $id;";
        command.Parameters.AddWithValue("$id", id.ToString("D"));
        return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is string json ? Deserialize<T>(json) : default;
    }

    /// <summary>
    /// Shared insert-or-ignore for engineer-scoped logs. valueColumn optionally adds one integer
    /// column: the timeline passes entry_type, intelligence passes fact_type, and the journal and
    /// telemetry pass null. Example: for the journal the column list is entry_id, organization_id,
    /// engineer_id, recorded_at, entry_json. For the timeline, entry_type follows engineer_id, with
    /// $value in the same position.
    /// </summary>
    private async Task InsertEventAsync(string table, string idColumn, Guid id, Guid organizationId, Guid engineerId, string? valueColumn, int? value, string dateColumn, DateTimeOffset date, string jsonColumn, string json, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // The leading comma lives inside these fragments, so a null column leaves both lists well
        // formed.
        var valueName = valueColumn == null ? string.Empty : ", " + valueColumn;
        var valueParameter = valueColumn == null ? string.Empty : ", $value";
        command.CommandText = $"INSERT OR IGNORE INTO {table} ({idColumn}, organization_id, engineer_id{valueName}, {dateColumn}, {jsonColumn}) VALUES ($id, $organizationId, $engineerId{valueParameter}, $date, $json);";
        command.Parameters.AddWithValue("$id", id.ToString());
        command.Parameters.AddWithValue("$organizationId", organizationId.ToString());
        command.Parameters.AddWithValue("$engineerId", engineerId.ToString());
        // value must be non-null whenever valueColumn is given; otherwise .Value throws
        // InvalidOperationException before anything is sent.
        if (valueColumn != null) command.Parameters.AddWithValue("$value", value!.Value);
        // Dates use the same "O" format as the upsert methods, so date ordering is consistent
        // across tables.
        command.Parameters.AddWithValue("$date", date.ToString("O"));
        command.Parameters.AddWithValue("$json", json);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns an opened connection that the caller owns and must dispose, and every caller wraps
    /// it in await using. Any reuse between calls comes from the provider's handling of the
    /// connection string, not from this class.
    /// </summary>
    private async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken)
    {
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        return connection;
    }

    /// <summary>
    /// All stored JSON goes through the shared Web options, so the camelCase names that the SQL
    /// reads stay consistent.
    /// </summary>
    private static string Serialize<T>(T value) => JsonSerializer.Serialize(value, JsonOptions);
    /// <summary>
    /// A JSON literal null deserializes to null and is turned into InvalidDataException naming the
    /// type, so readers never return null entries. Malformed JSON throws JsonException from the
    /// serializer.
    /// </summary>
    private static T Deserialize<T>(string json) => JsonSerializer.Deserialize<T>(json, JsonOptions) ?? throw new InvalidDataException($"Unable to deserialize {typeof(T).Name}.");
}
