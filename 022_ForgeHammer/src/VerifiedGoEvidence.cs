/*
 * Tracks the state of one tool turn: operation counts by phase and classification, run and latency
 * counters set by callers, a ledger of executions, and a cache of verified results.
 * RememberEvidence stores each result under its exact fingerprint and, when given, under a
 * semantic key as well. TryReuseEvidence checks the fingerprint first and the semantic key second.
 * InvalidateEvidence drops every cached result whose Spark hint and working directory overlap a
 * new request. BuildSummary reads all of this state, and sets the phase to Completion, to produce
 * a plain-text report.
 */
using Forge.Operations.Abstractions;
using System.Security.Cryptography;

namespace Forge.Hammer;

/// <summary>
/// SparkHint and WorkingDirectory are stored trimmed, so MatchesRequest only trims the request side
/// before comparing them.
/// </summary>
internal sealed record VerifiedGoEvidence(string Category, string Fingerprint, string? SemanticKey, string SparkHint, string WorkingDirectory, string Purpose, string Result, DateTimeOffset VerifiedAt, EngineeringPhase Phase);

internal sealed class CodexToolTurn(ActiveEngineerSession active, Guid? missionId, IReadOnlyCollection<Forge.NodeRegistry.Abstractions.SparkRegistration> runtimeCatalog, bool diagnoseOnly, IReadOnlyList<string> explicitServiceTargets, IReadOnlyList<string> explicitPorts, DateTimeOffset startedAt)
{
    public const int MaximumOperations = 100;
    public ActiveEngineerSession Active { get; } = active;
    public Guid? MissionId { get; } = missionId;
    public IReadOnlyCollection<Forge.NodeRegistry.Abstractions.SparkRegistration> RuntimeCatalog { get; } = runtimeCatalog;
    public bool DiagnoseOnly { get; } = diagnoseOnly;
    public IReadOnlyList<string> ExplicitServiceTargets { get; } = explicitServiceTargets;
    public IReadOnlyList<string> ExplicitPorts { get; } = explicitPorts;
    public DateTimeOffset StartedAt { get; } = startedAt;
    /// <summary>
    /// Starts true only when no explicit service targets were supplied. It is settable so callers
    /// can change it later in the turn.
    /// </summary>
    public bool TargetAnchored { get; set; } = explicitServiceTargets.Count == 0;
    public int ExecutionCount { get; set; }
    public int DuplicateOperationsAvoided { get; set; }
    public int CachedEvidenceReused { get; set; }
    public int RecoveryCount { get; set; }
    public long TotalSparkLatencyMilliseconds { get; set; }
    public EngineeringPhase CurrentPhase { get; set; }
    /// <summary>
    /// A phase or classification with no entry counts as zero. Entries are added and incremented
    /// only through RecordOperation.
    /// </summary>
    public Dictionary<EngineeringPhase, int> PhaseCounts { get; } = [];
    public Dictionary<OperationClassification, int> ClassificationCounts { get; } = [];
    public List<string> ExecutionLedger { get; } = [];
    /// <summary>
    /// Both indexes use ordinal, case-sensitive keys, and they can hold the same evidence instance.
    /// </summary>
    private Dictionary<string, VerifiedGoEvidence> EvidenceByFingerprint { get; } = new(StringComparer.Ordinal);
    private Dictionary<string, VerifiedGoEvidence> EvidenceBySemanticKey { get; } = new(StringComparer.Ordinal);

    public void RecordOperation(EngineeringPhase phase, OperationClassification classification)
    {
        // GetValueOrDefault yields 0 for an unseen key, so the first call for a phase stores 1.
        PhaseCounts[phase] = PhaseCounts.GetValueOrDefault(phase) + 1;
        ClassificationCounts[classification] = ClassificationCounts.GetValueOrDefault(classification) + 1;
    }

    /// <summary>
    /// Needs at least one Deployment and one Validation operation; the order they were recorded in
    /// is not checked.
    /// </summary>
    public bool HasDevelopmentCompletionEvidence() => PhaseCounts.GetValueOrDefault(EngineeringPhase.Deployment) > 0 && PhaseCounts.GetValueOrDefault(EngineeringPhase.Validation) > 0;

    public bool TryReuseEvidence(string fingerprint, string? semanticKey, out VerifiedGoEvidence evidence)
    {
        // The semantic index is consulted only when the fingerprint misses and a key is given. On
        // a miss, evidence is left as null.
        return EvidenceByFingerprint.TryGetValue(fingerprint, out evidence!) || (semanticKey is not null && EvidenceBySemanticKey.TryGetValue(semanticKey, out evidence!));
    }

    public void RememberEvidence(string fingerprint, string? semanticKey, Forge.AI.Abstractions.AIExecutionRequest request, string result, EngineeringPhase phase)
    {
        // Category is the text before the first '|' of the semantic key. For example,
        // "build|src/app" gives "build", and a key without '|' gives the whole key. With no key,
        // Category is "exact-operation".
        var evidence = new VerifiedGoEvidence(semanticKey?.Split('|', 2)[0] ?? "exact-operation", fingerprint, semanticKey, request.SparkHint.Trim(), request.WorkingDirectory.Trim(), request.Purpose, result, DateTimeOffset.UtcNow, phase);
        EvidenceByFingerprint[fingerprint] = evidence;
        // Assignment overwrites any earlier entry for the same key. An older evidence displaced
        // from the semantic index stays in the fingerprint index under its own fingerprint.
        if (semanticKey is not null) EvidenceBySemanticKey[semanticKey] = evidence;
    }

    public int InvalidateEvidence(Forge.AI.Abstractions.AIExecutionRequest request)
    {
        // Only the fingerprint index is scanned. Semantic entries are then removed by each match's
        // key, whatever evidence that key currently holds.
        var removed = EvidenceByFingerprint.Values.Where(item => MatchesRequest(item, request)).Distinct().ToArray();
        foreach (var item in removed)
        {
            EvidenceByFingerprint.Remove(item.Fingerprint);
            if (item.SemanticKey is not null) EvidenceBySemanticKey.Remove(item.SemanticKey);
        }
        return removed.Length;
    }

    public string BuildSummary(long? totalProviderDurationMilliseconds, string engineerConclusion)
    {
        CurrentPhase = EngineeringPhase.Completion;
        const long localReceiptProcessingFloorMilliseconds = 0;
        // Clamps elapsed time since StartedAt at zero, so a clock that moved backwards cannot give
        // a negative duration.
        var activeDurationMilliseconds = Math.Max(localReceiptProcessingFloorMilliseconds, (long)(DateTimeOffset.UtcNow - StartedAt).TotalMilliseconds);
        // Provider time, or elapsed time when none is given, minus Spark time, never below zero.
        // For example, 10000 − 4000 gives 6000 ms.
        var measuredReasoningMilliseconds = Math.Max(0, (totalProviderDurationMilliseconds ?? activeDurationMilliseconds) - TotalSparkLatencyMilliseconds);
        // Integer division: 1000 ms over 3 runs gives 333 ms.
        var averageSparkMilliseconds = ExecutionCount == 0 ? 0 : TotalSparkLatencyMilliseconds / ExecutionCount;
        // Lists phases in enum order, skipping Completion and any phase with no operations.
        var phaseSummary = Enum.GetValues<EngineeringPhase>().Where(phase => phase is not EngineeringPhase.Completion && PhaseCounts.GetValueOrDefault(phase) > 0).Select(phase => $"{phase}: {PhaseCounts.GetValueOrDefault(phase)} operations");
        // Takes the first non-blank trimmed line of the conclusion, or an empty string if there is
        // none.
        var firstLine = engineerConclusion.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).FirstOrDefault() ?? string.Empty;
        var incomplete = Forge.AI.Codex.CodexDirectivePolicy.IsIncompleteConclusion(firstLine);
        var failedSpark = ExecutionLedger.Count(item => item.StartsWith("FAILED |", StringComparison.Ordinal));
        // An incomplete conclusion is reported verbatim, cut to 240 characters plus "…" if longer.
        // Otherwise, ledger entries starting "FAILED |" produce a review note. For example, 1
        // failure gives "operation", and 2 give "operations".
        var outstandingIssues = incomplete ? firstLine.Length <= 240 ? firstLine : firstLine[..240] + "…" : failedSpark > 0
            ? $"Review {failedSpark} failed Spark operation{(failedSpark == 1 ? string.Empty : "s")}; the engineer did not report an unresolved issue." : "None reported";
        return string.Join(Environment.NewLine, [
            "GO SUMMARY",
            "Mission: " + Active.Engineer.ProductOwnership,
            ..phaseSummary,
            $"Recoveries: {RecoveryCount}",
            $"Duplicate operations avoided: {DuplicateOperationsAvoided}",
            $"Verified evidence reused: {CachedEvidenceReused}",
            $"Total Spark operations: {ExecutionCount}",
            $"Failed Spark operations: {failedSpark}",
            $"Average Spark latency: {TimeSpan.FromMilliseconds(averageSparkMilliseconds):g}",
            $"Estimated reasoning latency: {TimeSpan.FromMilliseconds(measuredReasoningMilliseconds):g}",
            $"Total engineering duration: {TimeSpan.FromMilliseconds(activeDurationMilliseconds):g}",
            "Outstanding issues: " + outstandingIssues]);
    }

    /// <summary>
    /// Requires equal Spark hints, ignoring case. Either working directory must also be a prefix of
    /// the other once trailing slashes are trimmed. For example, a request for "/repo/src/" matches
    /// evidence in "/repo/src/api".
    /// </summary>
    internal static bool MatchesRequest(VerifiedGoEvidence evidence, Forge.AI.Abstractions.AIExecutionRequest request) => evidence.SparkHint.Equals(request.SparkHint.Trim(), StringComparison.OrdinalIgnoreCase) && (evidence.WorkingDirectory.StartsWith(request.WorkingDirectory.Trim().TrimEnd('/', '\\'), StringComparison.OrdinalIgnoreCase) || request.WorkingDirectory.Trim().StartsWith(evidence.WorkingDirectory.TrimEnd('/', '\\'), StringComparison.OrdinalIgnoreCase));
}
