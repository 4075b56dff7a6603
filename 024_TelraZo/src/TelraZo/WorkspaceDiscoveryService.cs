/*
 * Checks that an engineer's assigned workspace matches what git reports on the assigned node, and
 * records each attempt. Verify takes a per-engineer gate, loads the engineer and checks authority,
 * appends a pending record, then runs git probes on the node through the execution broker and
 * keeps every request and result as evidence. The observed paths are compared with the node
 * assignment, authority is checked again, and a snapshot holding a SHA-256 hash of the evidence is
 * saved and recorded as verified. On failure a coded failed record is appended if the engineer was
 * loaded, and the exception is rethrown.
 */
using System.Text;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Forge.Messaging.Abstractions;
using Forge.EngineerRegistry.Abstractions;
using Forge.NodeRegistry.Abstractions;
namespace TelraZo;
public sealed class WorkspaceDiscoveryService
{
    /// <summary>
    /// Static, so every service instance shares the same gate for an engineer; entries are never
    /// removed.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, SemaphoreSlim> gates = new();
    private readonly IEngineerRegistry engineerRegistry;
    private readonly ISparkRegistry sparkRegistry;
    private readonly SparkExecutionBroker executionBroker;
    private readonly AnvilWorkspaceDiscoveryStore discoveryStore;
    public WorkspaceDiscoveryService(IEngineerRegistry engineers, ISparkRegistry sparks, SparkExecutionBroker broker, AnvilWorkspaceDiscoveryStore store) => (engineerRegistry, sparkRegistry, executionBroker, discoveryStore) = (engineers, sparks, broker, store);
    /// <summary>
    /// A count of one makes each gate a per-engineer lock.
    /// </summary>
    internal static SemaphoreSlim Gate(Guid engineerId) => gates.GetOrAdd(engineerId, _ => new(1, 1));
    /// <summary>
    /// For example "C:\repo\" becomes "C:/repo"; case is left unchanged.
    /// </summary>
    internal static string NormalizePath(string path) => path.Replace('\\', '/').TrimEnd('/');
    public async Task<WorkspaceDiscoverySnapshot> Verify(Guid engineerId, string requestedBy, Func<CancellationToken, Task<bool>> stillAuthorized, CancellationToken ct)
    {
        var gate = Gate(engineerId);
        // A zero timeout makes a second concurrent Verify for the same engineer fail at once
        // instead of queuing.
        if (!await gate.WaitAsync(0, ct)) throw new InvalidOperationException("WORKSPACE_DISCOVERY_IN_PROGRESS");
        // Declared before the try so the catch can record whatever binding and evidence were
        // gathered.
        var discoveryId = Guid.NewGuid(); var evidence = new List<WorkspaceProbe>(); EngineerProfile? engineer = null; var binding = "";
        try
        {
            engineer = await engineerRegistry.GetEngineerAsync(engineerId, ct) ?? throw new InvalidOperationException("ENGINEER_UNAVAILABLE");
            if (!await stillAuthorized(ct)) throw new InvalidOperationException("WORKSPACE_AUTHORITY_CHANGED");
            binding = WorkspaceDiscoveryAuthority.Binding(engineer);
            var before = await discoveryStore.GetCurrentAsync(engineerId, ct);
            // The pending record carries the snapshot that was current before this run.
            await discoveryStore.Append(new(discoveryId, engineerId, "pending", requestedBy, binding, DateTimeOffset.UtcNow, before, Array.Empty<WorkspaceProbe>(), null, null), ct);
            var spark = await sparkRegistry.GetSparkAsync(engineer.NodeAssignment.NodeId, ct);
            if (spark is null || spark.OrganizationId != engineer.OrganizationId || spark.State != SparkEnrollmentState.Approved || !spark.IsOnline || string.IsNullOrWhiteSpace(spark.RuntimeVersion) || string.IsNullOrWhiteSpace(spark.Hostname)) throw new InvalidOperationException("WORKSPACE_SPARK_UNAVAILABLE");
            async Task<string> Probe(params string[] args)
            {
                var request = new SparkExecutionRequest(Guid.NewGuid(), engineer.OrganizationId, spark.SparkId, engineerId, Guid.Empty, SparkExecutionKind.BlueprintCommand, engineer.NodeAssignment.WorkingDirectory, "git", args, 30);
                // Evidence is added before the result is checked, so failed probes are kept too.
                var result = await executionBroker.ExecuteAsync(request, ct); evidence.Add(new(request, result));
                // Output longer than 2048 characters is rejected, as are timeouts, truncation and
                // nonzero exits.
                if (!result.Succeeded || result.ExitCode!=0 || result.TimedOut || result.OutputTruncated || result.StandardOutput.Length>2048 || result.StandardError.Length>2048) throw new InvalidOperationException("WORKSPACE_PROBE_FAILED_OR_INCOMPLETE");
                return result.StandardOutput.TrimEnd('\r','\n');
            }
            // Probes run one after another, so the first failure skips the rest.
            var root = await Probe("rev-parse","--show-toplevel"); var prefix = await Probe("rev-parse","--show-prefix"); var branch = await Probe("rev-parse","--abbrev-ref","HEAD"); var head = await Probe("rev-parse","--verify","HEAD"); var gitVersion = await Probe("--version");
            // Paths are compared case-insensitively only when the platform name contains
            // "Windows".
            var cmp = spark.Platform.Contains("Windows", StringComparison.OrdinalIgnoreCase) ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            // For example, root "/src/app" with prefix "lib/" gives "/src/app/lib"; an empty
            // prefix leaves the root.
            var cwd = NormalizePath(root) + (string.IsNullOrEmpty(prefix) ? "" : "/" + prefix.TrimEnd('/'));
            // HEAD must be 40 or 64 hex characters, and both root and cwd must equal the assigned
            // paths.
            if (string.IsNullOrWhiteSpace(root) || string.IsNullOrWhiteSpace(branch) || !(head.Length==40 || head.Length==64) || !head.All(Uri.IsHexDigit) || !gitVersion.StartsWith("git version ", StringComparison.Ordinal) || !string.Equals(NormalizePath(root), NormalizePath(engineer.NodeAssignment.RepositoryRoot), cmp) || !string.Equals(cwd, NormalizePath(engineer.NodeAssignment.WorkingDirectory), cmp)) throw new InvalidOperationException("WORKSPACE_OBSERVATION_MISMATCH");
            var engineerAfter = await engineerRegistry.GetEngineerAsync(engineerId, ct); var sparkAfter = await sparkRegistry.GetSparkAsync(spark.SparkId, ct);
            // Reading again after probing means a binding change, spark revocation or lost
            // authority during the run voids the result.
            if (engineerAfter is null || WorkspaceDiscoveryAuthority.Binding(engineerAfter) != binding || sparkAfter?.State != SparkEnrollmentState.Approved || !await stillAuthorized(ct)) throw new InvalidOperationException("WORKSPACE_AUTHORITY_CHANGED");
            // The hash covers the serialized probes in the order they ran.
            var observedAt = DateTimeOffset.UtcNow; var evidenceHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(evidence))));
            var verification = new WorkspaceDiscoveryVerification(discoveryId, spark.SparkId, binding, evidenceHash, cwd, root, spark.Hostname, spark.RuntimeVersion, requestedBy, observedAt, "spark");
            var snapshot = new WorkspaceDiscoverySnapshot(engineerId, [new(root,branch,[head],0,[gitVersion], [],[],[],[],[],[])], observedAt, "ForgeSparkWorkspaceDiscovery/v1", verification);
            await discoveryStore.SaveAsync(snapshot, ct);
            await discoveryStore.Append(new(discoveryId, engineerId, "verified", requestedBy, binding, observedAt, snapshot, evidence, null, null), ct);
            // The stored snapshot is read back and must carry its verification.
            var persisted = await discoveryStore.GetCurrentAsync(engineerId, ct); return persisted?.Verification is not null ? persisted : throw new InvalidOperationException("WORKSPACE_AUTHORITY_CHANGED");
        }
        catch (Exception ex)
        {
            // Only these four codes pass through; anything else, including ENGINEER_UNAVAILABLE
            // and cancellation, is reported as the generic code.
            var code = ex.Message is "WORKSPACE_SPARK_UNAVAILABLE" or "WORKSPACE_PROBE_FAILED_OR_INCOMPLETE" or "WORKSPACE_OBSERVATION_MISMATCH" or "WORKSPACE_AUTHORITY_CHANGED" ? ex.Message : "WORKSPACE_DISCOVERY_FAILED";
            // CancellationToken.None lets the failed record be written even when the caller's
            // token was cancelled.
            if (engineer is not null) await discoveryStore.Append(new(discoveryId, engineerId, "failed", requestedBy, binding, DateTimeOffset.UtcNow, null, evidence, code, null), CancellationToken.None);
            throw;
        }
        finally { gate.Release(); }
    }
}
