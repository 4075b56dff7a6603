using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Forge.EngineerRegistry.Abstractions;

/// <summary>
/// Cryptographic evidence added by the manager around a Spark-local discovery observation. The
/// detector cannot supply or forge this evidence.
/// </summary>
public sealed record WorkspaceDiscoveryVerification(
    Guid DiscoveryId,
    Guid SparkId,
    string WorkspaceBinding,
    string EvidenceSha256,
    string WorkingDirectory,
    string RepositoryRoot,
    string Hostname,
    string RuntimeVersion,
    string RequestedBy,
    DateTimeOffset CompletedAt,
    // Preserves fail-closed correlation of artifacts produced by Spark discovery before the
    // authenticated execution-channel migration existed. New code writes "connect-ssh".
    string Transport = "spark",
    // Manager-issued, remote-device-key-signed execution closure. Spark's device token signs the
    // short-lived request that crosses the transport, so neither credential becomes a bearer token
    // and neither key ever leaves its owner.
    Guid? ExecutorDeviceId = null,
    Guid? ExecutorGrantId = null,
    string? SshHostKeySha256 = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? WorkspaceKind = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? WorkspaceRoot = null);

/// <summary>
/// Independently observed contents of a declared filesystem root. Present only for
/// filesystem verifications; omitted from serialized bytes when null, keeping git artifacts
/// unchanged and their detached signatures valid.
/// </summary>
public sealed record DiscoveredFilesystem(
    string Root,
    string WorkingDirectory,
    // `<device>:<inode>:<ctime>` of the declared root (macOS `stat -f`, GNU `stat -c`) and of
    // the working directory. All are required; for a directory, contents are its entries.
    string RootIdentity,
    string DirectoryIdentity,
    string Access,
    string UserId);

/// <summary>
/// One completed, read-only discovery observation. A snapshot is not an execution assignment and
/// never carries material. Repository entries and filesystem root descriptors are mutually
/// exclusive by transport mode.
/// </summary>
public sealed record WorkspaceDiscoverySnapshot(
    Guid EngineerId,
    IReadOnlyList<DiscoveredRepository> Repositories,
    DateTimeOffset ObservedAt,
    string Provider,
    WorkspaceDiscoveryVerification? Verification = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    DiscoveredFilesystem? Filesystem = null);

/// <summary>
/// Decides whether a discovery snapshot may be trusted for an engineer. Every check fails closed
/// and returns false rather than throwing.
/// </summary>
public static class WorkspaceDiscoveryAuthority
{
    // The proposed Spark binding intentionally omits its own authority/verification to avoid a
    // self-referential hash. It does bind engineer identity, parentage, repositories, and node.
    public static string Binding(EngineerProfile engineer) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            JsonSerializer.Serialize(new
            {
                engineer.EngineerId,
                engineer.OrganizationId,
                engineer.PrimaryRepository,
                engineer.SecondaryRepositories,
                engineer.NodeAssignment
            }))));

    /// <summary>
    /// Returns true only when identity, provider, transport, binding and workspace kind all agree
    /// with the profile.
    /// </summary>
    public static bool IsVerified(WorkspaceDiscoverySnapshot? snapshot, EngineerProfile engineer)
    {
        // Null propagation lets a missing snapshot and missing evidence fall into the same
        // rejection below.
        var evidence = snapshot?.Verification;
        // Each provider is tied to one transport. Spark evidence must name the engineer's assigned
        // node. Connect-ssh evidence must leave SparkId empty and instead carry non-empty executor
        // device and grant ids and a host key fingerprint prefixed "SHA256:".
        if (snapshot is null || snapshot.EngineerId != engineer.EngineerId ||
            evidence is null || evidence.DiscoveryId == Guid.Empty ||
            !((snapshot.Provider == "ForgeSparkWorkspaceDiscovery/v1" &&
                evidence.Transport == "spark" &&
                evidence.SparkId == engineer.NodeAssignment.NodeId) ||
              (snapshot.Provider == "ForgeConnectSshWorkspaceDiscovery/v1" &&
                evidence.Transport == "connect-ssh" &&
                evidence.SparkId == Guid.Empty &&
                evidence.ExecutorDeviceId is { } deviceId && deviceId != Guid.Empty &&
                evidence.ExecutorGrantId is { } grantId && grantId != Guid.Empty &&
                evidence.SshHostKeySha256?.StartsWith("SHA256:", StringComparison.Ordinal) == true)))
        {
            return false;
        }
        // The binding is recomputed from the current profile, so any change to repositories,
        // organization or node assignment after discovery invalidates the evidence. The evidence
        // hash is checked only for its 64-character length, which is the hex form of a 32-byte
        // SHA-256 digest; its content is not compared here.
        if (evidence.WorkspaceBinding != Binding(engineer) || evidence.EvidenceSha256.Length != 64 ||
            evidence.CompletedAt == default || string.IsNullOrWhiteSpace(evidence.WorkingDirectory))
        {
            return false;
        }
        // Filesystem evidence is accepted only over connect-ssh, with an empty repository root, no
        // repository entries, and a root, working directory and declared root that all agree.
        // Otherwise the engineer and the evidence must both be git or unset, and a repository root
        // must be present.
        return engineer.NodeAssignment.WorkspaceKind == "filesystem"
            // Filesystem mode observes arbitrary contents, not a repository: the discovered root
            // descriptor must carry the declared-root observation with an authorized access value
            // (read-only and below-declaration are refused before a request is issued).
            ? evidence.Transport == "connect-ssh" &&
                evidence.WorkspaceKind == "filesystem" &&
                evidence.RepositoryRoot == "" &&
                snapshot.Repositories.Count == 0 &&
                snapshot.Filesystem is { } root &&
                root.Root == engineer.NodeAssignment.WorkspaceRoot &&
                evidence.WorkspaceRoot == root.Root &&
                root.WorkingDirectory == evidence.WorkingDirectory &&
                (root.Access is "read-search" or "read-search-write")
            : (engineer.NodeAssignment.WorkspaceKind is null or "git") &&
                evidence.WorkspaceKind is null or "git" &&
                !string.IsNullOrWhiteSpace(evidence.RepositoryRoot);
    }
}
