/*
 * Runs one director turn, called a GO, for the selected engineer session, and exposes the Spark
 * tools that a local Codex turn calls back into. DirectWorkAsync first turns a bare approve or
 * reject reply into a full directive. It then uploads pending attachments and asks the kernel for
 * a first reply. Next it loops: each cycle runs the requested Spark operations through
 * ExecuteKernelRequestAsync and feeds the result text back, until no requests remain, a circuit
 * breaker opens or the budget closes. The last two cases force a synthesis through
 * RequestFinalSynthesisAsync. A local Codex turn is registered in _codexToolTurns under the
 * organization and engineer for the length of the GO so ListSparksAsync and ExecuteAsync can find
 * its catalog. It is removed in the finally block, and CancelLiveWork stops the turn through the
 * session's cancellation source.
 */
using System.Text;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.Input;
using Forge.AI.Abstractions;
using Forge.AI.Codex;
using Forge.Messaging.Abstractions;
using Forge.NodeRegistry.Abstractions;
using Forge.Operations.Abstractions;

namespace Forge.Hammer;

public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// Concurrent executions are allowed so that several sessions can each run a turn. The
    /// IsWorking check below is what turns away a second GO for a session that is already busy.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task DirectWorkAsync()
    {
        // The session is captured once, so the rest of the turn keeps working on it even if the
        // user selects another session meanwhile.
        var active = SelectedActiveSession;
        if (active is null || active.IsWorking) return;

        // An approval reply must be the whole trimmed directive. For example, "Approved!" or
        // "authorize" match, but "approve it" does not and is sent on as an ordinary directive.
        // The rewrite only happens while ApprovalRequired is set.
        var approvalReply = active.Directive.Trim();
        if (active.ApprovalRequired &&
            Regex.IsMatch(approvalReply, @"^(approve|approved|authorize|authorized)[.!]?$", RegexOptions.IgnoreCase))
        {
            // The pending request is read before the approval state is cleared, so it can be
            // quoted back to the engineer in the rewritten directive.
            var approvedAction = active.ApprovalRequest;
            active.ApprovalRequired = false;
            active.ApprovalRequest = string.Empty;
            active.Directive = $"Approved. Proceed with the requested action exactly as described: {approvedAction}";
        }
        else if (active.ApprovalRequired &&
                 Regex.IsMatch(approvalReply, @"^(reject|rejected|deny|denied)[.!]?$", RegexOptions.IgnoreCase))
        {
            // A rejection works the same way as an approval. It clears the pending request and
            // tells the engineer to continue without it or to name the blocker.
            var rejectedAction = active.ApprovalRequest;
            active.ApprovalRequired = false;
            active.ApprovalRequest = string.Empty;
            active.Directive = $"Rejected. Do not perform the requested action. Continue safely without it, or report the concrete blocker: {rejectedAction}";
        }

        // A rewritten approval or rejection is never empty, so this early return only happens when
        // the user typed nothing and attached nothing. No work state has been started at that
        // point.
        if (string.IsNullOrWhiteSpace(active.Directive) &&
            active.Attachments.Count == 0)
        {
            StatusMessage = "Enter a clear engineering directive or attach evidence for the Product Engineer to review.";
            return;
        }

        // The timer and BeginWork run before the first await. BeginWork returns the cancellation
        // source that CancelLiveWork triggers and that EndWork receives in the finally block.
        active.StartDirectorTimer();
        var workCancellation = active.BeginWork();
        OnPropertyChanged(nameof(CanCancelLiveWork));
        NotifyState();
        var cancellationToken = workCancellation.Token;
        CodexToolTurn? codexToolTurn = null;
        try
        {
            // The engine choice is re-read on each GO by an exact, case-sensitive match against
            // the display text.
            active.Connection.UseLocalCodex =
                string.Equals(ReasoningEngine, "Codex (Local)", StringComparison.Ordinal);
            // If the checkout is no longer owned, this throws. The general catch then marks the
            // turn FAILED before any attachment is uploaded or the kernel is called.
            if (!await RenewOwnedSessionAsync(active))
                throw new InvalidOperationException(
                    $"{active.Engineer.DisplayName}'s checkout is no longer owned by this Hammer. Refresh the Engineering Floor before continuing.");
            // When only attachments were given, a fixed instruction asks the engineer to assess
            // the evidence, so the kernel never receives an empty message.
            var directorMessage = string.IsNullOrWhiteSpace(active.Directive)
                ? "Review the attached engineering evidence. Identify what it shows, explain the verified issue or relevant state, and recommend the appropriate next action."
                : active.Directive.Trim();
            // The input is cleared once the message is captured, so the next directive starts from
            // an empty box.
            active.Directive = string.Empty;
            // The named services, the ports and the diagnose-only flag are all taken from the
            // directive text. They drive the target lock and the per-request blocking rules inside
            // the execution loop.
            var explicitServiceTargets = ExtractExplicitServiceTargets(directorMessage);
            var explicitPorts = ExtractExplicitPorts(directorMessage);
            var diagnoseOnly = IsDiagnoseOnlyDirective(directorMessage);
            var authoritativeTruthUpdate = CodexDirectivePolicy.IsAuthoritativeTruthUpdate(directorMessage);
            // An authoritative truth update never requires development completion, whatever verbs
            // the directive contains.
            var developmentCompletionRequired =
                !authoritativeTruthUpdate &&
                RequiresDevelopmentCompletion(directorMessage, SelectedCheckoutProject);
            var targetLock = BuildTargetLock(
                directorMessage,
                explicitServiceTargets,
                explicitPorts,
                diagnoseOnly);
            // The target counts as already anchored when the directive named no service. Otherwise
            // it stays unanchored until a successful request proves provenance for the named
            // service.
            var explicitTargetAnchored = explicitServiceTargets.Count == 0;
            var missionId = SelectedMission?.MissionId;
            // Attachments must be uploaded before the kernel is called. A file that cannot be
            // preserved throws and ends the GO as FAILED.
            await UploadPendingAttachmentsAsync(active, missionId, cancellationToken);
            DirectiveExchange exchange;
            // The catalog is fetched once per GO and keeps only approved Sparks. Both the loop and
            // the Codex tool turn work from this snapshot.
            var runtimeCatalog = (await active.Connection.Client.GetSparksAsync(default))
                .Where(spark => spark.State == SparkEnrollmentState.Approved)
                .ToArray();
            if (active.Connection.UseLocalCodex)
            {
                // A tool turn exists only for local Codex. It holds the catalog, the mode flags
                // and the named targets, which the Codex tool callbacks check.
                codexToolTurn = new CodexToolTurn(
                    active,
                    missionId,
                    runtimeCatalog,
                    diagnoseOnly,
                    explicitServiceTargets,
                    explicitPorts,
                    DateTimeOffset.UtcNow);
                // The assignment replaces any earlier turn stored under the same organization and
                // engineer. The finally block removes the entry only if it still refers to this
                // turn.
                _codexToolTurns[
                    (active.Connection.Session.OrganizationId, active.Engineer.EngineerId)] =
                    codexToolTurn;
            }

            // The per-turn display state is reset here, including file changes and any leftover
            // approval request, so nothing from the previous GO carries over.
            active.LiveWorkState = "REASONING";
            active.LiveWorkSummary = "Building fresh Working Memory and invoking the configured reasoning provider.";
            active.FileChangeSummary = string.Empty;
            active.FileChangeDetails = string.Empty;
            active.HasFileChanges = false;
            active.ApprovalRequired = false;
            active.ApprovalRequest = string.Empty;
            active.WorkActivity.Add(new WorkspaceActivityEvent(
                DateTimeOffset.UtcNow,
                "SESSION STARTED",
                active.LiveWorkSummary,
                "The Engineer Kernel may request approved Spark execution. External or production changes require director approval."));
            active.Conversation.Add(new WorkspaceConversationMessage(
                active.Checkout.OwnerDisplayName,
                directorMessage,
                DateTimeOffset.UtcNow,
                false));
            // The first kernel call gets an empty execution ledger. Later calls pass the
            // accumulated ledger and false instead of true for the same boolean argument.
            exchange = await active.Connection.Kernel.DirectWithConversationAsync(
                active.Connection.Session.OrganizationId,
                active.Engineer.EngineerId,
                active.Engineer.DisplayName,
                directorMessage,
                BuildKernelConversation(active, runtimeCatalog, [], targetLock, true, diagnoseOnly, authoritativeTruthUpdate),
                missionId,
                cancellationToken);
            // The count starts from operations the Codex tool turn has already recorded, if there
            // is one, so the budget check covers both paths. Without Codex it starts at 0.
            var executionCount = codexToolTurn?.ExecutionCount ?? 0;
            var consecutiveExecutionFailures = 0;
            var consecutiveFailureKind = (string?)null;
            var executionCircuitOpen = false;
            var executionCircuitReason = (string?)null;
            // Fingerprints that succeeded in this GO are kept across cycles. This lets a repeat
            // request in a later cycle be recognised.
            var successfulExecutionFingerprints = new HashSet<string>(StringComparer.Ordinal);
            // This set records fingerprints that have already been blocked once, so a second
            // repeat of the same operation can open the circuit.
            var blockedDuplicateFingerprints = new HashSet<string>(StringComparer.Ordinal);
            var artifactSearchUnavailable = false;
            var executionLedger = new List<string>();
            // Each cycle is one kernel reply. The last allowed cycle always ends through the
            // budget branch below, never by running out of iterations.
            for (var cycle = 0; cycle < MaximumExecutionCyclesPerGo; cycle++)
            {
                EngineerResponse = exchange.Response.Content;
                // At most eight requests are taken from one reply; any extra requests in that
                // reply are dropped. A null request list is treated as empty.
                var requests = exchange.ExecutionRequests?.Take(8).ToArray() ?? [];
                // For an authoritative truth update the requests are recorded as suppressed and
                // then discarded. The check below then ends the loop with the current reply as the
                // answer.
                if (authoritativeTruthUpdate && requests.Length > 0)
                {
                    active.WorkActivity.Add(new WorkspaceActivityEvent(
                        DateTimeOffset.UtcNow,
                        "AUTHORITATIVE TRUTH RECORDED",
                        "Forge accepted the Engineering Director's durable handoff without launching a redundant audit.",
                        $"{requests.Length} unnecessary execution request(s) were suppressed. The handoff remains attributable to the authenticated Director."));
                    requests = [];
                }

                // A reply with no requests is the engineer's conclusion, and exchange already
                // holds it.
                if (requests.Length == 0) break;
                active.WorkActivity.Add(new WorkspaceActivityEvent(
                    DateTimeOffset.UtcNow,
                    "ENGINEER EXECUTION PLAN",
                    $"{active.Engineer.DisplayName} prepared {requests.Length} coordinated Spark operation{(requests.Length == 1 ? string.Empty : "s")} for this reasoning cycle.",
                    exchange.Response.Content));
                var results = new StringBuilder("VERIFIED SPARK EXECUTION RESULTS\n");
                // This flag is fixed at the start of the cycle. If one request anchors the target
                // mid-cycle, the remaining requests of that cycle must still prove provenance
                // themselves; only the next cycle runs unrestricted.
                var targetMustBeAnchoredThisCycle = !explicitTargetAnchored;
                foreach (var request in requests)
                {
                    // Cancellation is checked before each request, so no new operation starts
                    // after CancelLiveWork.
                    cancellationToken.ThrowIfCancellationRequested();

                    // In diagnose-only mode, any state-changing request or Deploy request is
                    // skipped. The explanation goes into the result text so the engineer sees why.
                    if (diagnoseOnly &&
                        (request.ChangesState || request.Kind.Equals("Deploy", StringComparison.OrdinalIgnoreCase)))
                    {
                        results.AppendLine(
                            $"BLOCKED / DIAGNOSE-ONLY MODE: {request.Purpose}. The current Director directive authorizes read-only diagnosis only. A separate implementation GO is required for any state-changing operation.");
                        executionLedger.Add(
                            $"MODE VIOLATION BLOCKED | Mode=diagnose_only | Purpose={request.Purpose}");
                        active.WorkActivity.Add(new WorkspaceActivityEvent(
                            DateTimeOffset.UtcNow,
                            "MODE VIOLATION BLOCKED",
                            "Forge prevented a state-changing request during a diagnose-only GO.",
                            request.Purpose));
                        continue;
                    }

                    // Once a SearchArtifact request has failed in this GO, every later one is
                    // blocked without being sent, in the current cycle and in later ones.
                    if (artifactSearchUnavailable && request.Kind.Equals("SearchArtifact", StringComparison.OrdinalIgnoreCase))
                    {
                        results.AppendLine($"BLOCKED / ARTIFACT SEARCH UNAVAILABLE: {request.Purpose}. SearchArtifact already failed in this GO. Use the verified output already returned by the producing operation, or request one bounded ReadArtifact range; do not repeat artifact searches.");
                        executionLedger.Add($"ARTIFACT SEARCH BLOCKED | Spark={request.SparkHint} | Purpose={request.Purpose}");
                        active.WorkActivity.Add(new WorkspaceActivityEvent(DateTimeOffset.UtcNow, "ARTIFACT SEARCH FALLBACK", "Forge prevented repeated artifact-search failures.", "The Product Engineer was directed to use preserved execution evidence or one bounded artifact read."));
                        continue;
                    }

                    // Until the target is anchored, only requests that verify the named service or
                    // port may run. For example, if the directive names a unit, a request that
                    // inspects some other repository is blocked here.
                    if (targetMustBeAnchoredThisCycle &&
                        !RequestEstablishesTargetProvenance(request, explicitServiceTargets, explicitPorts))
                    {
                        var required = string.Join(", ", explicitServiceTargets);
                        results.AppendLine(
                            $"BLOCKED / CURRENT TARGET NOT YET ANCHORED: the Director explicitly named {required}. The first operation must verify that service's systemd FragmentPath, WorkingDirectory, ExecStart, MainPID, resolved /proc/PID/cwd, and expected listening port before inspecting any remembered application or repository.");
                        executionLedger.Add(
                            $"TARGET MISMATCH BLOCKED | Required={required} | Requested={request.Purpose}");
                        active.WorkActivity.Add(new WorkspaceActivityEvent(
                            DateTimeOffset.UtcNow,
                            "TARGET MISMATCH BLOCKED",
                            "Forge prevented Working Memory from replacing the Engineering Director's explicit target.",
                            $"Required target: {required}. Blocked request: {request.Purpose}."));
                        continue;
                    }

                    // The fingerprint covers the Spark, the kind, the directory, the executable
                    // and the arguments. Purpose and timeout are not part of it, so the same
                    // command with a different purpose still counts as a repeat.
                    var fingerprint = ExecutionFingerprint(request);
                    // An operation that already succeeded is blocked the first time it is
                    // repeated. For example, if a listing succeeded in cycle 1 and is asked for
                    // again in cycle 2, it is blocked and skipped; if it is asked for a third
                    // time, Add returns false and the circuit opens.
                    if (successfulExecutionFingerprints.Contains(fingerprint))
                    {
                        results.AppendLine($"DUPLICATE BLOCKED / {request.Purpose}: the identical Spark operation already succeeded in this GO turn.");
                        executionLedger.Add(
                            $"DUPLICATE BLOCKED | Spark={request.SparkHint} | Kind={request.Kind} | Directory={request.WorkingDirectory} | Executable={request.Executable} | Arguments={string.Join(' ', request.Arguments)}");
                        active.WorkActivity.Add(new WorkspaceActivityEvent(DateTimeOffset.UtcNow, "DUPLICATE EXECUTION BLOCKED", $"Forge blocked a repeated successful operation requested by {active.Engineer.DisplayName}.", request.Purpose));
                        if (blockedDuplicateFingerprints.Add(fingerprint)) continue;
                        executionCircuitOpen = true;
                        executionCircuitReason = $"Execution paused because {active.Engineer.DisplayName} requested the same already-completed operation again after Forge returned the preserved evidence for synthesis: {request.Purpose}. Forge stopped the duplicate loop; the original result remains preserved in the live-work audit.";
                        break;
                    }

                    // Problems such as an unknown Spark, a bad kind or an Anvil error come back as
                    // FAILED text, not as an exception. Cancellation and other exceptions still
                    // reach DirectWorkAsync's catch blocks.
                    var item = await ExecuteKernelRequestAsync(active, request, missionId, runtimeCatalog, cancellationToken);
                    results.AppendLine(item);
                    // Both successful and failed runs count toward the budget. Blocked requests
                    // never reach this line and are not counted.
                    executionCount++;
                    // Success is read from the marker that ExecuteKernelRequestAsync writes into
                    // its header line, so that format and this check must change together.
                    var succeeded = item.Contains("/ Succeeded=True /", StringComparison.Ordinal);
                    executionLedger.Add(
                        $"{(succeeded ? "COMPLETED" : "FAILED")} | Spark={request.SparkHint} | Kind={request.Kind} | Directory={request.WorkingDirectory} | Executable={request.Executable} | Arguments={string.Join(' ', request.Arguments)} | Purpose={request.Purpose}");
                    if (succeeded)
                    {
                        // Only a successful provenance request anchors the named target. A failed
                        // systemd probe leaves later cycles still restricted.
                        if (RequestEstablishesTargetProvenance(
                                request,
                                explicitServiceTargets,
                                explicitPorts))
                        {
                            explicitTargetAnchored = true;
                        }
                        // Only successes are fingerprinted, so a failed operation may be requested
                        // again. Repeated failures are then limited by the consecutive-failure
                        // counter instead.
                        successfulExecutionFingerprints.Add(fingerprint);
                        consecutiveExecutionFailures = 0;
                        consecutiveFailureKind = null;
                    }
                    else
                    {
                        // A failed artifact search is not repeated in the same GO.
                        if (request.Kind.Equals("SearchArtifact", StringComparison.OrdinalIgnoreCase))
                            artifactSearchUnavailable = true;

                        // Failures are counted per kind. For example, three Git failures in a row
                        // open the circuit, but a failure of another kind resets the count to 1
                        // and any success resets it to 0.
                        consecutiveExecutionFailures = string.Equals(consecutiveFailureKind, request.Kind, StringComparison.OrdinalIgnoreCase)
                            ? consecutiveExecutionFailures + 1
                            : 1;
                        consecutiveFailureKind = request.Kind;
                        if (consecutiveExecutionFailures >= 3)
                        {
                            executionCircuitOpen = true;
                            executionCircuitReason = $"Execution paused after {3} consecutive failed {consecutiveFailureKind} requests. Forge stopped the retry loop; successful evidence remains preserved in the live-work audit. Give further direction after correcting the command construction or runtime configuration.";
                            break;
                        }
                    }
                }

                // The result text holds one block per request, including the blocked ones, and is
                // the evidence passed to the kernel next.
                var resultText = results.ToString().TrimEnd();
                // When the circuit is open, the engineer must give a final synthesis instead of
                // continuing, and the loop ends with that synthesis reply.
                if (executionCircuitOpen)
                {
                    // The fallback wording is used only if no specific reason was recorded when
                    // the circuit opened.
                    var circuitReason = executionCircuitReason ?? "Execution paused by Forge runaway protection. Completed evidence remains preserved in the live-work audit.";
                    active.WorkActivity.Add(new WorkspaceActivityEvent(DateTimeOffset.UtcNow, "EXECUTION CIRCUIT OPEN", circuitReason, $"Spark operations attempted in this turn: {executionCount}."));
                    exchange = await RequestFinalSynthesisAsync(
                        active,
                        circuitReason,
                        resultText,
                        runtimeCatalog,
                        executionLedger,
                        targetLock,
                        missionId,
                        cancellationToken,
                        diagnoseOnly,
                        authoritativeTruthUpdate);
                    EngineerResponse = exchange.Response.Content;
                    break;
                }

                // Reaching the execution budget requires a final synthesis from the
                // evidence already preserved in this turn.
                if (cycle == MaximumExecutionCyclesPerGo - 1 || executionCount >= MaximumExecutionRequestsPerGo)
                {
                    // The operation count is formatted with a plural suffix only when it is not
                    // exactly one.
                    var budgetReason = $"The bounded execution budget closed after {executionCount} Spark operation{(executionCount == 1 ? string.Empty : "s")}. Completed evidence remains in the live-work audit; no additional operation may be started in this GO turn.";
                    active.WorkActivity.Add(new WorkspaceActivityEvent(
                        DateTimeOffset.UtcNow,
                        "EXECUTION BUDGET CLOSED",
                        budgetReason,
                        "Forge is requiring a director-facing final synthesis from the evidence already collected."));
                    exchange = await RequestFinalSynthesisAsync(
                        active,
                        budgetReason,
                        resultText,
                        runtimeCatalog,
                        executionLedger,
                        targetLock,
                        missionId,
                        cancellationToken,
                        diagnoseOnly,
                        authoritativeTruthUpdate);
                    EngineerResponse = exchange.Response.Content;
                    break;
                }

                // Otherwise, the results and the updated ledger go back to the kernel, and its
                // reply starts the next cycle.
                active.LiveWorkState = "REASONING";
                active.LiveWorkSummary = $"{active.Engineer.DisplayName} is evaluating verified Spark results and selecting the next action.";
                exchange = await active.Connection.Kernel.ContinueAfterExecutionAsync(
                    active.Connection.Session.OrganizationId,
                    active.Engineer.EngineerId,
                    active.Engineer.DisplayName,
                    resultText,
                    BuildKernelConversation(active, runtimeCatalog, executionLedger, targetLock, false, diagnoseOnly, authoritativeTruthUpdate),
                    missionId,
                    cancellationToken);
            }

            // The completion audit only applies when a Codex tool turn exists, because the
            // deployment and validation evidence is read from that turn.
            string? completionAuditFailure = null;
            bool requireCompletionAudit;
            requireCompletionAudit =
                developmentCompletionRequired &&
                codexToolTurn is not null &&
                !codexToolTurn.HasDevelopmentCompletionEvidence();
            // The audit sends at most one continuation. After that reply, the evidence is checked
            // again and no further continuation is sent.
            if (requireCompletionAudit)
            {
                active.WorkActivity.Add(new WorkspaceActivityEvent(
                    DateTimeOffset.UtcNow,
                    "COMPLETION AUDIT CONTINUATION",
                    "The requested implementation has not yet been proven in the configured development environment.",
                    "Forge returned the work to the Product Engineer for development deployment and running-system validation."));
                // This continuation uses the same ledger and target lock as the loop, so the
                // engineer keeps the full context of the GO.
                exchange = await active.Connection.Kernel.ContinueAfterExecutionAsync(
                    active.Connection.Session.OrganizationId,
                    active.Engineer.EngineerId,
                    active.Engineer.DisplayName,
                    "FORGE COMPLETION AUDIT: The selected project has a configured development target, but this GO has not yet proven both deployment and running development validation. Continue the authorized work now: deploy the scoped change to the configured development lane using its verified contract, then smoke-test the running development system. Do not report completion from a private test area. If a concrete blocker prevents this, report that blocker and the exact remaining action.",
                    BuildKernelConversation(active, runtimeCatalog, executionLedger, targetLock, false, diagnoseOnly, authoritativeTruthUpdate),
                    missionId,
                    cancellationToken);
                EngineerResponse = exchange.Response.Content;
                requireCompletionAudit =
                    codexToolTurn is not null &&
                    !codexToolTurn.HasDevelopmentCompletionEvidence();
                // If the evidence is still missing, the Forge Completion Audit note is added and
                // the turn is marked incomplete. This happens even if the reply itself claims
                // success.
                if (requireCompletionAudit)
                {
                    completionAuditFailure =
                        "The source work may be complete, but deployment and smoke validation in the configured development environment were not both verified.";
                }
            }

            // Only the final reply is added to the conversation. Intermediate replies from the
            // loop appear only through EngineerResponse and the activity log.
            active.Conversation.Add(new WorkspaceConversationMessage(
                active.Engineer.DisplayName,
                exchange.Response.Content,
                exchange.Response.SentAt,
                true));
            // The audit note is added after the engineer's reply, so it reads as a verdict on that
            // reply.
            if (completionAuditFailure is not null)
            {
                active.Conversation.Add(new WorkspaceConversationMessage(
                    "Forge Completion Audit",
                    completionAuditFailure,
                    DateTimeOffset.UtcNow,
                    true));
            }
            // An approval request is taken from the trimmed RecommendedNextAction. This is what
            // makes the next approve or reject reply at the top of this method take effect.
            active.ApprovalRequired = !authoritativeTruthUpdate && RequiresDirectorApproval(exchange);
            active.ApprovalRequest = active.ApprovalRequired ? exchange.RecommendedNextAction.Trim() : string.Empty;
            // The turn counts as incomplete after a failed completion audit, or when the policy
            // reads the reply as an incomplete conclusion. Authoritative truth updates skip that
            // policy check.
            var incomplete =
                completionAuditFailure is not null ||
                (!authoritativeTruthUpdate && CodexDirectivePolicy.IsIncompleteConclusion(exchange.Response.Content));
            // A needed approval takes precedence over an incomplete result when the final state is
            // chosen.
            active.LiveWorkState = active.ApprovalRequired
                ? "APPROVAL NEEDED"
                : incomplete ? "INCOMPLETE" : "AWAITING DIRECTION";
            // The summary is used as the live-work summary, in the final activity event and as the
            // status message.
            var completionSummary = BuildDirectorOutcomeSummary(exchange.Response.Content, incomplete);
            var telemetry = exchange.Telemetry;
            // A GO SUMMARY event is recorded only for Codex turns. It pairs the short outcome with
            // the tool turn's own summary.
            if (codexToolTurn is not null)
            {
                var summary = codexToolTurn.BuildSummary(
                        telemetry?.DurationMilliseconds,
                        exchange.Response.Content);
                active.LiveWorkSummary = completionSummary;
                active.WorkActivity.Add(new WorkspaceActivityEvent(
                    DateTimeOffset.UtcNow,
                    "GO SUMMARY",
                    completionSummary,
                    summary));
            }
            else
                active.LiveWorkSummary = completionSummary;
            // When telemetry is present, the final event uses the provider's end time and token
            // counts instead of the current time.
            var finalEvent = incomplete ? "ENGINEER TURN INCOMPLETE" : "ENGINEER TURN COMPLETE";
            active.WorkActivity.Add(telemetry is null
                ? new WorkspaceActivityEvent(DateTimeOffset.UtcNow, finalEvent, active.LiveWorkSummary,
                    $"Spark executions: {executionCount}.")
                : new WorkspaceActivityEvent(
                    telemetry.EndedAt,
                    finalEvent,
                    active.LiveWorkSummary,
                    $"Provider: {telemetry.ReasoningProvider}; input {telemetry.InputTokens:N0}; output {telemetry.OutputTokens:N0}; duration {telemetry.DurationMilliseconds:N0} ms; Spark executions: {executionCount}."));
            // The workspace is reloaded only if this session is still selected, so a finished
            // background session does not replace the screen being viewed.
            if (SelectedActiveSession == active) await LoadWorkspaceAsync(active, missionId);
            StatusMessage = completionSummary;
        }
        catch (OperationCanceledException) when (workCancellation.IsCancellationRequested)
        {
            // The CANCELLED state overwrites the CANCELLING state that CancelLiveWork set.
            active.LiveWorkState = "CANCELLED";
            active.LiveWorkSummary = "The Engineering Director cancelled live work. No further reasoning or Spark request was started.";
            active.WorkActivity.Add(new WorkspaceActivityEvent(
                DateTimeOffset.UtcNow,
                "WORK CANCELLED",
                active.LiveWorkSummary,
                "Completed Spark results remain preserved in the live-work audit. An operation already accepted by a Spark may finish before its own process exits."));
            active.Conversation.Add(new WorkspaceConversationMessage("Forge Kernel", active.LiveWorkSummary, DateTimeOffset.UtcNow, true));
            StatusMessage = $"Cancelled {active.Engineer.DisplayName}'s live work.";
            // The cancellation is an intentional director interruption, not a workflow failure.
            return;
        }
        catch (Exception exception)
        {
            // Any other exception ends the turn as FAILED. The message is copied to the live
            // summary, the response pane, the conversation and the status bar.
            active.LiveWorkState = "FAILED";
            active.LiveWorkSummary = exception.Message;
            active.WorkActivity.Add(new WorkspaceActivityEvent(DateTimeOffset.UtcNow, "FAILED",
                "Reasoning did not complete.", exception.Message));
            EngineerResponse = exception.Message;
            active.Conversation.Add(new WorkspaceConversationMessage(
                "Forge Hammer",
                $"Reasoning did not complete: {exception.Message}",
                DateTimeOffset.UtcNow,
                true));
            StatusMessage = $"Reasoning did not complete: {exception.Message}";
        }
        finally
        {
            // The tool turn is removed only if the registered turn is this one, so a newer
            // registration under the same key is left in place.
            var key = (active.Connection.Session.OrganizationId, active.Engineer.EngineerId);
            if (codexToolTurn is not null &&
                _codexToolTurns.TryGetValue(key, out var registeredTurn) &&
                ReferenceEquals(registeredTurn, codexToolTurn))
            {
                _codexToolTurns.Remove(key);
            }

            // EndWork receives the same source that BeginWork returned. The cancel command's
            // availability is then re-announced.
            active.EndWork(workCancellation);
            OnPropertyChanged(nameof(CanCancelLiveWork));
            NotifyState();
            // After each GO, Codex usage is refreshed, but only while the local engine is
            // selected.
            if (IsCodexLocal) await RefreshCodexUsageAsync();
        }
    }

    /// <summary>
    /// The summary is the first sentence of the reply with its whitespace collapsed, cut short at
    /// the first '.', '!' or '?'. For example, "Deployed fine.  Tests pass." becomes "Deployed
    /// fine.".
    /// </summary>
    private static string BuildDirectorOutcomeSummary(string response, bool incomplete)
    {
        var normalized = Regex.Replace(response ?? string.Empty, @"\s+", " ").Trim();
        // An empty reply gets a fixed sentence, chosen by whether the turn was incomplete.
        if (string.IsNullOrWhiteSpace(normalized))
            return incomplete
                ? "The requested outcome is incomplete; review the engineer's report."
                : "The engineer completed the requested work.";

        var end = normalized.IndexOfAny(['.', '!', '?']);
        var sentence = end >= 0 ? normalized[..(end + 1)] : normalized;
        // Sentences longer than 320 characters keep their first 317 characters and gain "...", so
        // the result stays at most 320 characters.
        if (sentence.Length > 320) sentence = sentence[..317].TrimEnd() + "...";
        // The "INCOMPLETE —" prefix is added only when the sentence does not already read as
        // incomplete, so an incomplete report is not marked twice.
        return incomplete && !CodexDirectivePolicy.IsIncompleteConclusion(sentence)
            ? $"INCOMPLETE — {sentence}"
            : sentence;
    }

    /// <summary>
    /// Development completion is required only when the project has a development URL, the
    /// directive is not diagnostic and not aimed at production, and the directive contains an
    /// action verb.
    /// </summary>
    private static bool RequiresDevelopmentCompletion(
        string directive,
        EngineeringProject? project)
    {
        // Without a selected project or a development URL there is nothing to deploy to, so no
        // completion audit is demanded.
        if (project is null ||
            string.IsNullOrWhiteSpace(project.DevelopmentUrl))
            return false;

        // A diagnostic or read-only engineering question intentionally terminates
        // before deployment.
        if (Regex.IsMatch(
                directive,
                @"(?i)\b(diagnose|diagnosis|investigate|inspect|review|read[- ]only|inventory|explain|report only)\b"))
            return false;
        // Production wording makes this return false, so a completion audit is never demanded for
        // production work.
        if (Regex.IsMatch(
                directive,
                @"(?i)\b(production|promote|publish live|deploy live)\b"))
            return false;

        // The verbs must match as whole words, so "updated" does not match "update". "Fix the
        // login form" requires completion, but "Investigate and fix" does not, because the
        // diagnostic check runs first.
        return Regex.IsMatch(
            directive,
            @"(?i)\b(add|build|change|correct|create|develop|fix|implement|remove|repair|replace|restore|update|wire)\b");
    }

    /// <summary>
    /// Approval is required when the recommendation starts with one of the listed phrases or
    /// contains one of the two fixed phrases anywhere, ignoring case.
    /// </summary>
    private static bool RequiresDirectorApproval(DirectiveExchange exchange)
    {
        if (string.IsNullOrWhiteSpace(exchange.RecommendedNextAction)) return false;
        var recommendation = exchange.RecommendedNextAction.Trim();
        // The word boundary means "Approve deployment" requires approval, but "Approved earlier"
        // does not.
        return Regex.IsMatch(
                recommendation,
                @"^(approval required|approval needed|approve\b|authorize\b)",
                RegexOptions.IgnoreCase)
            || recommendation.Contains(
                "requires explicit approval",
                StringComparison.OrdinalIgnoreCase)
            || recommendation.Contains(
                "authorization required",
                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Cancellation only signals the turn. DirectWorkAsync sets the final CANCELLED state when the
    /// signal reaches an awaited call or the per-request check.
    /// </summary>
    [RelayCommand]
    private void CancelLiveWork()
    {
        var active = SelectedActiveSession;
        // The command does nothing unless the selected session reports that it can be cancelled,
        // for example when no work is running.
        if (active?.CanCancelWork != true) return;
        active.LiveWorkState = "CANCELLING";
        active.LiveWorkSummary = "Stopping the current Engineer Kernel turn; no additional Spark operation will be started.";
        active.CancelWork();
        OnPropertyChanged(nameof(CanCancelLiveWork));
    }

    /// <summary>Fills the four usage displays from the signed-in Codex account; a failure is shown, not thrown.</summary>
    [RelayCommand]
    private async Task RefreshCodexUsageAsync()
    {
        try
        {
            // Any exception from reading usage is caught below, so a usage failure never
            // interrupts the GO's finally block that calls this method.
            var usage = await CodexProvider.ReadAccountUsageAsync();
            CodexUsageRemainingDisplay = $"{usage.RemainingPercent}% LEFT";
            // The window is shown with at most one decimal place. For example, 5 hours becomes
            // "5-hour" and 2.5 hours becomes "2.5-hour".
            CodexUsageWindowDisplay = $"{usage.PlanType} plan · {usage.Window.TotalHours:0.#}-hour window";
            CodexUsageResetsDisplay = usage.ResetsAt is { } resetsAt ? "Resets " + ForgeTime.Format(resetsAt) : "No reset scheduled";
            // The reset count gets a plural suffix, so 1 gives "1 usage reset available" and 3
            // gives "3 usage resets available".
            CodexUsageDetail = usage.AvailableResets > 0
                ? $"{usage.AvailableResets:N0} usage reset{(usage.AvailableResets == 1 ? string.Empty : "s")} available for the signed-in Codex account."
                : "Usage of the signed-in Codex account.";
        }
        catch (Exception exception)
        {
            CodexUsageRemainingDisplay = "UNAVAILABLE";
            CodexUsageResetsDisplay = "Usage not loaded";
            CodexUsageDetail = "Codex usage could not be read: " + exception.Message;
        }
    }

    /// <summary>
    /// This public tool entry point is run through OnUiAsync, so it reads the session state in the
    /// same way as the turn that registered it.
    /// </summary>
    public Task<string> ListSparksAsync(
        AIExecutionContext context,
        CancellationToken cancellationToken = default) =>
        OnUiAsync(() => ListCodexSparksCore(context, cancellationToken));

    public Task<string> ExecuteAsync(
        AIExecutionContext context,
        AIExecutionRequest request,
        CancellationToken cancellationToken = default) =>
        OnUiAsync(() => ExecuteCodexSparkCoreAsync(context, request, cancellationToken));

    /// <summary>
    /// The catalog comes from the tool turn registered for this context, so the list is the
    /// snapshot taken when the GO began. Here it is narrowed further to online Sparks.
    /// </summary>
    private Task<string> ListCodexSparksCore(
        AIExecutionContext context,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var sparks = RequireCodexToolTurn(context).RuntimeCatalog
            .Where(spark => spark.State == SparkEnrollmentState.Approved &&
                            spark.IsOnline)
            .Select(spark =>
                $"{spark.Name} | Host={spark.Hostname} | Platform={spark.Platform} | Runtime={spark.RuntimeVersion} | FullMachineAuthority=True | PreferredWorkspaces={string.Join(", ", spark.AllowedWorkingDirectories)}")
            .ToArray();
        // An empty list produces a plain sentence instead of a bare header, so the caller always
        // gets readable text.
        return Task.FromResult(sparks.Length == 0
            ? "No approved online Spark is currently available for this Anvil."
            : "APPROVED ONLINE SPARKS\n" + string.Join('\n', sparks));
    }

    /// <summary>
    /// Preserves every attachment not yet in Anvil before reasoning starts. A file that cannot be
    /// preserved stops the GO, so the engineer never reasons over evidence Anvil does not hold.
    /// </summary>
    private async Task UploadPendingAttachmentsAsync(ActiveEngineerSession active, Guid? missionId, CancellationToken cancellationToken)
    {
        // Only attachments without a record are uploaded, and the list is copied before the loop.
        // After a failed GO, the next GO uploads only the files not yet preserved.
        foreach (var attachment in active.Attachments.Where(item => item.Record is null).ToArray())
        {
            cancellationToken.ThrowIfCancellationRequested();
            attachment.Status = "UPLOADING";
            // The whole file is read into memory and then sent as Base64.
            var content = await File.ReadAllBytesAsync(attachment.LocalPath, cancellationToken);
            // An empty file or one over the store limit throws before any upload. Its status stays
            // set to explain why the GO stopped.
            if (content.Length == 0 || content.Length > AnvilAttachmentStoreMaximumBytes)
            {
                attachment.Status = "TOO LARGE OR EMPTY";
                throw new InvalidOperationException($"{attachment.FileName} must be between 1 byte and 20 MB to be preserved in Anvil.");
            }
            // The returned record marks the attachment as preserved, and the filter above uses it
            // to skip this file in later GOs.
            attachment.Record = await active.Connection.Client.UploadAttachmentAsync(new UploadEngineeringAttachmentRequest(
                active.Engineer.EngineerId, missionId, attachment.FileName, ContentTypeFor(attachment.FileName),
                attachment.Classification, attachment.PreserveAsProjectArtifact, Convert.ToBase64String(content)), cancellationToken);
            attachment.Status = "PRESERVED IN ANVIL";
            // The local copy is deleted only after the upload succeeded, and only for attachments
            // flagged as temporary.
            if (attachment.DeleteLocalFileAfterUpload) TryDeleteTemporaryAttachment(attachment.LocalPath);
            active.WorkActivity.Add(new WorkspaceActivityEvent(DateTimeOffset.UtcNow, "ATTACHMENT PRESERVED",
                $"{attachment.FileName} is preserved in Anvil as mission evidence.",
                $"attachment_id={attachment.Record.AttachmentId:D}; sha256={attachment.Record.Sha256}; bytes={attachment.Record.Length}"));
        }
    }

    /// <summary>The same Spark, kind, directory, executable and arguments give the same fingerprint.</summary>
    private static string ExecutionFingerprint(AIExecutionRequest request) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\0',
            new[]
            {
                request.SparkHint.Trim().ToUpperInvariant(), request.Kind.Trim().ToUpperInvariant(),
                request.WorkingDirectory.Trim().TrimEnd('/', '\\').ToUpperInvariant(), request.Executable.Trim()
            }.Concat(request.Arguments)))));

    /// <summary>
    /// Runs one engineer request on a Spark of the live catalog through Anvil and reports it as
    /// text with a "/ Succeeded=True /" or "/ Succeeded=False /" marker. A read-only Git request
    /// refused for dubious ownership is retried once with a safe.directory override for that
    /// repository alone. A request Anvil cannot carry out is reported as failed, not thrown.
    /// </summary>
    private async Task<string> ExecuteKernelRequestAsync(
        ActiveEngineerSession active,
        AIExecutionRequest request,
        Guid? missionId,
        IReadOnlyCollection<SparkRegistration> runtimeCatalog,
        CancellationToken cancellationToken)
    {
        // The hint may be the Spark id in D format, its name or its hostname, compared without
        // case. The first catalog entry that matches is used.
        var hint = request.SparkHint.Trim();
        var spark = runtimeCatalog.FirstOrDefault(item =>
            item.SparkId.ToString("D").Equals(hint, StringComparison.OrdinalIgnoreCase) ||
            item.Name.Equals(hint, StringComparison.OrdinalIgnoreCase) ||
            item.Hostname.Equals(hint, StringComparison.OrdinalIgnoreCase));
        // An unknown Spark or an invalid kind is returned as FAILED text with the success marker
        // set to False. This keeps the caller's failure counting consistent.
        if (spark is null)
            return $"FAILED / Spark={hint} / Kind={request.Kind} / Succeeded=False / No approved Spark of this Anvil is named '{hint}'. Choose one from the runtime catalog.";
        if (!Enum.TryParse<SparkExecutionKind>(request.Kind, true, out var kind))
            return $"FAILED / Spark={spark.Name} / Kind={request.Kind} / Succeeded=False / '{request.Kind}' is not a Spark execution kind ({string.Join(", ", Enum.GetNames<SparkExecutionKind>())}).";

        active.LiveWorkState = "EXECUTING";
        active.LiveWorkSummary = $"{spark.Name}: {request.Purpose}";
        // The arguments are copied into an array so the retry can prepend the -c option in front
        // of the original list.
        var arguments = request.Arguments.ToArray();
        var recovered = false;
        SparkExecutionResult result;
        try
        {
            result = await SendAsync(arguments);
            // The retry runs only once, and only for a read-only Git request that failed with a
            // dubious-ownership error and has a working directory. The -c option overrides the
            // setting for that single invocation.
            if (!result.Succeeded && kind == SparkExecutionKind.Git && !request.ChangesState &&
                result.StandardError.Contains("dubious ownership", StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(request.WorkingDirectory))
            {
                result = await SendAsync(["-c", "safe.directory=" + request.WorkingDirectory.Trim(), .. arguments]);
                // The recovered flag is true only if the retry itself succeeded. A failed retry's
                // result replaces the first result.
                recovered = result.Succeeded;
            }
        }
        catch (Exception exception) when (exception is InvalidOperationException or HttpRequestException)
        {
            active.WorkActivity.Add(new WorkspaceActivityEvent(DateTimeOffset.UtcNow, "SPARK OPERATION FAILED", request.Purpose, exception.Message));
            return $"FAILED / Spark={spark.Name} / Kind={kind} / Succeeded=False / Anvil could not run the operation: {exception.Message}";
        }

        // Successful state-changing runs are listed one per line in FileChangeDetails. The summary
        // counts those lines; for example, two runs give "2 state-changing operations in this GO".
        if (result.Succeeded && EffectivelyChangesState(request))
        {
            active.HasFileChanges = true;
            // The trim removes the leading newline that the first entry would otherwise start
            // with.
            active.FileChangeDetails = (active.FileChangeDetails + Environment.NewLine + $"{spark.Name}: {request.Purpose}").Trim();
            var changes = active.FileChangeDetails.Split('\n').Length;
            active.FileChangeSummary = $"{changes} state-changing operation{(changes == 1 ? string.Empty : "s")} in this GO";
        }
        // The activity event shows the request's original arguments, even when the retry ran with
        // the extra option in front.
        active.WorkActivity.Add(new WorkspaceActivityEvent(result.CompletedAt,
            result.Succeeded ? "SPARK OPERATION COMPLETED" : "SPARK OPERATION FAILED",
            $"{spark.Name}: {request.Purpose}",
            $"{request.Executable} {string.Join(' ', request.Arguments)} (exit {result.ExitCode}{(result.TimedOut ? ", timed out" : string.Empty)})"));
        // The header line holds the success marker that DirectWorkAsync searches for. It is
        // followed by the stdout, a truncation note and the limited stderr text.
        return new StringBuilder()
            .Append(result.Succeeded ? "COMPLETED" : "FAILED")
            .Append($" / Spark={spark.Name} / Kind={kind} / Succeeded={result.Succeeded} / ExitCode={result.ExitCode} / TimedOut={result.TimedOut}")
            .Append(recovered ? " / RecoveredFromGitOwnershipFailure=True" : string.Empty)
            .Append($" / Purpose={request.Purpose}").AppendLine()
            .AppendLine("STDOUT:").AppendLine(string.IsNullOrWhiteSpace(result.StandardOutput) ? "(none)" : result.StandardOutput.Trim())
            .Append(result.OutputTruncated ? "[output truncated by Spark]" + Environment.NewLine : string.Empty)
            .AppendLine("STDERR:").Append(LimitActionableErrorEvidence(result.StandardError))
            .ToString();

        // Each send gets a new request id, so a retry is a separate Spark execution. A GO without
        // a mission sends Guid.Empty as the mission id.
        Task<SparkExecutionResult> SendAsync(IReadOnlyList<string> commandArguments) =>
            active.Connection.Client.ExecuteSparkAsync(new SparkExecutionRequest(
                Guid.NewGuid(), active.Connection.Session.OrganizationId, spark.SparkId, active.Engineer.EngineerId,
                missionId ?? Guid.Empty, kind, request.WorkingDirectory, request.Executable, commandArguments,
                request.TimeoutSeconds, request.ArtifactName), cancellationToken);
    }

    /// <summary>Asks the engineer for a director-facing conclusion from the evidence already gathered.</summary>
    private Task<DirectiveExchange> RequestFinalSynthesisAsync(
        ActiveEngineerSession active,
        string reason,
        string results,
        IReadOnlyCollection<SparkRegistration> runtimeCatalog,
        IReadOnlyCollection<string> executionLedger,
        string? targetLock,
        Guid? missionId,
        CancellationToken cancellationToken,
        bool diagnoseOnly,
        bool authoritativeTruthUpdate)
    {
        // The state is shown as SYNTHESIZING with the closing reason before the kernel call, so
        // the display explains why execution stopped.
        active.LiveWorkState = "SYNTHESIZING";
        active.LiveWorkSummary = reason;
        // The instruction says execution_requests must be empty, and the results follow it on a
        // new line. The caller takes the reply as final and does not run any requests it contains.
        return active.Connection.Kernel.ContinueAfterExecutionAsync(
            active.Connection.Session.OrganizationId,
            active.Engineer.EngineerId,
            active.Engineer.DisplayName,
            $"FORGE FINAL SYNTHESIS REQUIRED: {reason} execution_requests must be empty. Report to the Engineering Director what the verified evidence below establishes, what remains unverified, and the exact next action.\n{results}",
            BuildKernelConversation(active, runtimeCatalog, executionLedger, targetLock, false, diagnoseOnly, authoritativeTruthUpdate),
            missionId,
            cancellationToken);
    }
}
