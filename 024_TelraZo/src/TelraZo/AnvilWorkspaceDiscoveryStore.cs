/*
 * Keeps an append-only SQLite log of engineer workspace discovery events. Each event is stored as
 * JSON with an HMAC-SHA256 signature, and the vault keeps the SHA-256 of each engineer's newest
 * event as a head value. History reads events newest first and throws on any signature mismatch.
 * GetCurrentAsync returns the registry snapshot with its verification removed, unless the newest
 * logged event passes every check. SaveAsync always strips verification before writing to the
 * registry.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Forge.EngineerRegistry.Abstractions;
using Forge.NodeRegistry.Abstractions;
using Forge.Registries.Sqlite;
using Microsoft.Data.Sqlite;

namespace TelraZo;

/// <summary>Engineer workspace discovery reports are service-signed, append-only custody records, never UI truth.</summary>
public sealed class AnvilWorkspaceDiscoveryStore(AnvilOptions options, SqlitePlatformRegistry registry, ISparkRegistry sparks, CertificateSecretVault vault, ConnectWorkspaceTrust connectTrust) : IWorkspaceDiscoveryStore{private AnvilOptions options= options;private SqlitePlatformRegistry registry= registry;private ISparkRegistry sparks= sparks;private CertificateSecretVault vault= vault;private ConnectWorkspaceTrust connectTrust= connectTrust;
  /// <summary>
  /// keyLock lets only one caller at a time run the check, store and resolve steps in Key. After
  /// the first success, the key bytes are cached in key.
  /// </summary>
  private readonly SemaphoreSlim keyLock=new(1,1);
  private byte[]? key;
  /// <summary>
  /// A random 32-byte key is stored only when the reference is missing. The key is then always read
  /// back from the vault, so every caller signs with the value the vault holds.
  /// </summary>
  private async Task<byte[]> Key(CancellationToken ct){await keyLock.WaitAsync(ct);try{if(key is not null)return key;string reference=$"secret:organization/{options.OrganizationId:N}/workspace-discovery-signing-v1";if(!vault.Exists(options.OrganizationId,reference))await vault.StoreAsync(options.OrganizationId,reference,Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),ct);string secret=await vault.ResolveAsync(options.OrganizationId,reference,ct);return key=Convert.FromBase64String(secret);}finally{keyLock.Release();}}
  /// <summary>
  /// Each call opens a new, unpooled connection and makes sure the table and index exist. The
  /// caller must dispose the connection.
  /// </summary>
  private async Task<SqliteConnection> Open(CancellationToken ct){SqliteConnection connection=new($"Data Source={Path.Combine(options.DataDirectory,"telrazo.db")};Pooling=False");await connection.OpenAsync(ct);SqliteCommand command=connection.CreateCommand();try{command.CommandText="CREATE TABLE IF NOT EXISTS workspace_discovery_events(sequence INTEGER PRIMARY KEY AUTOINCREMENT, engineer_id TEXT NOT NULL, event_json TEXT NOT NULL, signature TEXT NOT NULL); CREATE INDEX IF NOT EXISTS ix_discovery_events ON workspace_discovery_events(engineer_id,sequence);";await command.ExecuteNonQueryAsync(ct);return connection;}finally{command.Dispose();}}
  /// <summary>
  /// The HMAC covers the exact JSON text that is stored. History recomputes it from that stored
  /// text, so any change to event_json breaks verification.
  /// </summary>
  internal async Task Append(WorkspaceDiscoveryEvent record,CancellationToken ct){string json=JsonSerializer.Serialize(record,Json);string signature=Convert.ToHexString(HMACSHA256.HashData(await Key(ct),Encoding.UTF8.GetBytes(json)));await using SqliteConnection connection=await Open(ct);using(SqliteCommand command=connection.CreateCommand()){command.CommandText="INSERT INTO workspace_discovery_events(engineer_id,event_json,signature) VALUES($id,$json,$signature)";
    command.Parameters.AddWithValue("$id",record.EngineerId.ToString());command.Parameters.AddWithValue("$json",json);command.Parameters.AddWithValue("$signature",signature);await command.ExecuteNonQueryAsync(ct);
    // The head is overwritten on each append. If this call fails after the insert, the row stays
    // in the log with a stale head, and GetCurrentAsync then falls back to the unsigned snapshot.
    await vault.StoreAsync(options.OrganizationId,HeadReference(record.EngineerId),Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json))),ct);
  }}
  private string HeadReference(Guid engineerId)=>$"secret:organization/{options.OrganizationId:N}/workspace-discovery-head/{engineerId:N}";
  public async Task<IReadOnlyList<WorkspaceDiscoveryEvent>> History(Guid engineerId,int offset,CancellationToken ct){await using SqliteConnection connection=await Open(ct);using SqliteCommand command=connection.CreateCommand();
    // Returns at most one event: offset 0 is the newest, offset 2 is the third newest, and a
    // negative offset becomes 0.
    command.CommandText="SELECT event_json,signature FROM workspace_discovery_events WHERE engineer_id=$id ORDER BY sequence DESC LIMIT 1 OFFSET $offset";command.Parameters.AddWithValue("$id",engineerId.ToString());command.Parameters.AddWithValue("$offset",Math.Max(0,offset));using SqliteDataReader reader=await command.ExecuteReaderAsync(ct);List<WorkspaceDiscoveryEvent> records=[];
    // The hex strings are compared in fixed time. A single bad row makes the whole call throw
    // rather than skip that row.
    while(await reader.ReadAsync(ct)){string json=reader.GetString(0);string expected=Convert.ToHexString(HMACSHA256.HashData(await Key(ct),Encoding.UTF8.GetBytes(json)));if(!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected),Encoding.ASCII.GetBytes(reader.GetString(1))))throw new InvalidDataException("WORKSPACE_DISCOVERY_EVIDENCE_INTEGRITY");records.Add(JsonSerializer.Deserialize<WorkspaceDiscoveryEvent>(json,Json)!);}
    return records;
  }
  /// <summary>
  /// Nulls Verification before hashing, so two snapshots that differ only in verification have the
  /// same digest.
  /// </summary>
  internal static string Digest(WorkspaceDiscoverySnapshot snapshot) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(snapshot with{Verification=null},Json))));
  /// <summary>
  /// Returns null only when the registry has no snapshot. The signed snapshot is returned only if
  /// the newest event is "verified", is bound to the current profile, matches the registry digest
  /// and matches the vault head. For connect-ssh it must also pass IsVerified and IsCurrent;
  /// otherwise its spark must be enrolled in the profile's organization.
  /// </summary>
  public async Task<WorkspaceDiscoverySnapshot?> GetCurrentAsync(Guid engineerId,CancellationToken cancellationToken=default){var current=await ((IWorkspaceDiscoveryStore)registry).GetCurrentAsync(engineerId,cancellationToken);if(current is null)return null;var unsigned=current with{Verification=null};var latest=(await History(engineerId,0,cancellationToken)).FirstOrDefault();var profile=await registry.GetEngineerAsync(engineerId,cancellationToken);if(latest?.Status!="verified"||latest.Snapshot?.Verification is not{} verification||profile is null||latest.Binding!=WorkspaceDiscoveryAuthority.Binding(profile)||Digest(unsigned)!=Digest(latest.Snapshot))return unsigned;string reference=HeadReference(engineerId);if(!vault.Exists(options.OrganizationId,reference)||await vault.ResolveAsync(options.OrganizationId,reference,cancellationToken)!=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(latest,Json)))))return unsigned;if(verification.Transport=="connect-ssh"){bool verified=WorkspaceDiscoveryAuthority.IsVerified(latest.Snapshot,profile)&&await connectTrust.IsCurrent(profile,verification,cancellationToken);return verified?latest.Snapshot:unsigned;}var spark=await sparks.GetSparkAsync(verification.SparkId,cancellationToken);return spark?.State==SparkEnrollmentState.Enrolled&&spark.OrganizationId==profile.OrganizationId?latest.Snapshot:unsigned;}
  /// <summary>
  /// Verification is never persisted through the registry; it is only ever restored from the signed
  /// log.
  /// </summary>
  public Task SaveAsync(WorkspaceDiscoverySnapshot snapshot,CancellationToken cancellationToken=default)=>registry.SaveAsync(snapshot with{Verification=null},cancellationToken);
  /// <summary>
  /// The same Web-default options are used for signing, head hashing and digests, so these values
  /// stay comparable.
  /// </summary>
  private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}
