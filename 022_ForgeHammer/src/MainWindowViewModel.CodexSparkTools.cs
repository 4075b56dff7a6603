using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using Forge.AI.Abstractions;
using Forge.AI.Codex;
using Forge.AI.OpenAI;
using Forge.AI.Anthropic;
using Forge.EngineerRegistry.Abstractions;
using Forge.NodeRegistry.Abstractions;
using Forge.OrganizationRegistry.Abstractions;
using Forge.Operations;
using Forge.Operations.Abstractions;
using Forge.Onboarding.Abstractions;
using System.Diagnostics.CodeAnalysis;
using Forge.Messaging.Abstractions;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace Forge.Hammer;

public sealed partial class MainWindowViewModel : ObservableObject, IDisposable, ICodexExecutionToolHost
{
    private async Task<string> ExecuteCodexSparkCoreAsync(
        AIExecutionContext context,
        AIExecutionRequest request,
        CancellationToken cancellationToken)
    {
        var turn = RequireCodexToolTurn(context);
        cancellationToken.ThrowIfCancellationRequested();
        if (turn.ExecutionCount >= CodexToolTurn.MaximumOperations)
        {
            return $"BLOCKED / Forge stopped the GO turn after {CodexToolTurn.MaximumOperations} Spark operations. " +
                   "Synthesize the strongest supported result now.";
        }

        if (turn.DiagnoseOnly &&
            (request.ChangesState ||
             request.Kind.Equals("Deploy", StringComparison.OrdinalIgnoreCase)))
        {
            return "BLOCKED / DIAGNOSE-ONLY MODE: " + request.Purpose +
                   ". The Director authorized read-only diagnosis only.";
        }

        if (!turn.TargetAnchored &&
            !RequestEstablishesTargetProvenance(request, turn.ExplicitServiceTargets, turn.ExplicitPorts))
        {
            return "BLOCKED / TARGET LOCK: first verify the explicitly named service (" +
                   string.Join(", ", turn.ExplicitServiceTargets) +
                   ") including service definition, working directory, executable, PID, resolved process working directory, and expected port.";
        }

        var fingerprint = ExecutionFingerprint(request);
        var phase = ClassifyEngineeringPhase(request);
        var classification = ClassifyOperation(request);
        var changesState = EffectivelyChangesState(request);
        var evidenceKey = changesState ? null : EvidenceKey(request);
        if (!changesState && turn.TryReuseEvidence(fingerprint, evidenceKey, out var reusedEvidence))
        {
            turn.DuplicateOperationsAvoided++;
            turn.CachedEvidenceReused++;
            turn.Active.WorkActivity.Add(new(
                DateTimeOffset.UtcNow,
                "VERIFIED EVIDENCE REUSED",
                "Forge reused verified " + reusedEvidence.Category + " evidence instead of repeating a Spark operation.",
                $"Phase: {phase}; original verification: {ForgeTime.Format(reusedEvidence.VerifiedAt)}; purpose: {reusedEvidence.Purpose}."));
            return
                $"CACHED VERIFIED EVIDENCE / Category={reusedEvidence.Category} / " +
                $"VerifiedAt={reusedEvidence.VerifiedAt:O} / " +
                "Forge avoided a redundant Spark operation. Reuse this evidence unless later state-changing work makes it stale.\n" +
                reusedEvidence.Result;
        }

        turn.CurrentPhase = phase;
        turn.RecordOperation(phase, classification);
        var operationTimer = Stopwatch.StartNew();
        var result = await ExecuteKernelRequestAsync(
            turn.Active,
            request,
            turn.MissionId,
            turn.RuntimeCatalog,
            cancellationToken);
        operationTimer.Stop();
        turn.TotalSparkLatencyMilliseconds += operationTimer.ElapsedMilliseconds;
        turn.ExecutionCount++;
        var succeeded = result.Contains("/ Succeeded=True /", StringComparison.Ordinal);
        if (succeeded)
        {
            if (result.Contains("RecoveredFromGitOwnershipFailure=True", StringComparison.Ordinal))
            {
                turn.RecoveryCount++;
            }

            if (changesState)
            {
                var invalidated = turn.InvalidateEvidence(request);
                if (invalidated > 0)
                {
                    turn.Active.WorkActivity.Add(new(
                        DateTimeOffset.UtcNow,
                        "EVIDENCE CACHE INVALIDATED",
                        $"Forge invalidated {invalidated} verified fact{(invalidated == 1 ? string.Empty : "s")} after state-changing work.",
                        $"Spark: {request.SparkHint}; working directory: {request.WorkingDirectory}; purpose: {request.Purpose}."));
                }
            }
            else
            {
                turn.RememberEvidence(fingerprint, evidenceKey!, request, result, phase);
            }

            if (RequestEstablishesTargetProvenance(request, turn.ExplicitServiceTargets, turn.ExplicitPorts))
            {
                turn.TargetAnchored = true;
            }
        }
        else
        {
            turn.RecoveryCount++;
        }

        turn.ExecutionLedger.Add(
            $"{(succeeded ? "COMPLETED" : "FAILED")} | Phase={phase} | Classification={classification} | " +
            $"Spark={request.SparkHint} | Kind={request.Kind} | Directory={request.WorkingDirectory} | " +
            $"Executable={request.Executable} | Purpose={request.Purpose}");

        return result + $"\nFORGE GO USAGE: {turn.ExecutionCount}/{CodexToolTurn.MaximumOperations} Spark operations. " +
            $"CURRENT PHASE: {phase}.";
    }

    private static EngineeringPhase ClassifyEngineeringPhase(AIExecutionRequest request)
    {
        var metadata = $"{request.Kind} {request.Purpose} {request.Executable}";
        if (request.Kind.Equals("Deploy", StringComparison.OrdinalIgnoreCase) ||
            Regex.IsMatch(metadata, @"(?i)\b(deploy|publish|promote|restart service)\b"))
        {
            return EngineeringPhase.Deployment;
        }

        if (request.Kind.Equals("Test", StringComparison.OrdinalIgnoreCase) ||
            Regex.IsMatch(metadata, @"(?i)\b(unit test|integration test|test suite|regression test)\b"))
        {
            return EngineeringPhase.Testing;
        }

        if (request.Kind.Equals("Build", StringComparison.OrdinalIgnoreCase) ||
            Regex.IsMatch(metadata, @"(?i)\b(build|compile|package)\b"))
        {
            return EngineeringPhase.Build;
        }

        if (Regex.IsMatch(metadata, @"(?i)\b(validate|validation|verify|verification|health check|smoke test)\b"))
        {
            return EngineeringPhase.Validation;
        }

        if (request.ChangesState)
        {
            return EngineeringPhase.Implementation;
        }

        if (Regex.IsMatch(metadata, @"(?i)\b(analy[sz]e|compare|root cause|provenance|history|diff)\b"))
        {
            return EngineeringPhase.Analysis;
        }

        return EngineeringPhase.Discovery;
    }

    private static OperationClassification ClassifyOperation(AIExecutionRequest request)
    {
        var metadata = request.Kind + " " + request.Purpose;
        if (Regex.IsMatch(metadata, @"(?i)\b(recover|recovery|retry|fallback)\b"))
        {
            return OperationClassification.Recovery;
        }

        if (Regex.IsMatch(metadata, @"(?i)\b(validate|validation|verify|verification|status|health|smoke)\b"))
        {
            return OperationClassification.Verification;
        }

        if (Regex.IsMatch(metadata, @"(?i)\boptional\b"))
        {
            return OperationClassification.Optional;
        }

        return OperationClassification.NewEvidence;
    }

    private static string? EvidenceKey(AIExecutionRequest request)
    {
        var text = string.Join(' ', new[] { request.Purpose, request.Executable }.Concat(request.Arguments));
        string? category = null;
        if (Regex.IsMatch(text, @"(?i)(rev-parse\s+HEAD|current git commit|commit id|git head)"))
        {
            category = "current-git-commit";
        }
        else if (Regex.IsMatch(text, @"(?i)(git status\s+--short|clean worktree|working tree.*clean|worktree status)"))
        {
            category = "clean-worktree";
        }
        else if (Regex.IsMatch(text, @"(?i)(systemctl\s+(?:is-active|status|show)|Get-Service|service status)"))
        {
            category = "service-status";
        }
        else if (Regex.IsMatch(text, @"(?i)(Get-NetTCPConnection|\bnetstat\b|\bss\s+-|active listener|listening port)"))
        {
            category = "active-listener";
        }
        else if (Regex.IsMatch(text, @"(?i)(route table|registered routes|endpoint map|MapGet|MapPost|MapPut|MapDelete)"))
        {
            category = "route-table";
        }
        else if (Regex.IsMatch(text, @"(?i)(EnvironmentFile|environment ownership|effective environment)"))
        {
            category = "environment-ownership";
        }
        else if (Regex.IsMatch(text, @"(?i)(FragmentPath|ExecStart|deployment ownership|authoritative deployment)"))
        {
            category = "deployment-ownership";
        }

        return category is null
            ? null
            : string.Join('|', [category, request.SparkHint.Trim().ToUpperInvariant(),
                request.WorkingDirectory.Trim().TrimEnd('/', '\\').ToUpperInvariant()]);
    }

    private static bool EffectivelyChangesState(AIExecutionRequest request)
    {
        if (request.ChangesState ||
            request.Kind.Equals("Deploy", StringComparison.OrdinalIgnoreCase) ||
            request.Kind.Equals("WriteFile", StringComparison.OrdinalIgnoreCase) ||
            request.Kind.Equals("StageAttachment", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var executable = Path.GetFileNameWithoutExtension(request.Executable.Trim());
        var text = string.Join(' ', new[] { request.Purpose, request.Executable }.Concat(request.Arguments));
        if (executable is "powershell" or "pwsh" &&
            request.Arguments.Any(argument => argument.Equals("-File", StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        return Regex.IsMatch(
            text,
            @"(?i)\b(Start-Process|Start-Job|Stop-Process|Set-Content|Add-Content|Out-File|New-Item|Remove-Item|Copy-Item|Move-Item|Restart-Service|Start-Service|Stop-Service|systemctl\s+(?:start|stop|restart|enable|disable)|launch|restart|resume|repair|rewrite|write generated|create generated)\b",
            RegexOptions.CultureInvariant);
    }

    private CodexToolTurn RequireCodexToolTurn(AIExecutionContext context)
    {
        if (_codexToolTurns.TryGetValue((context.OrganizationId, context.EngineerId), out var turn))
        {
            return turn;
        }

        throw new InvalidOperationException(
            "No active Codex GO turn matches this organization and Product Engineer target lock.");
    }

    private static Task<T> OnUiAsync<T>(Func<Task<T>> action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        return dispatcher is null || dispatcher.CheckAccess()
            ? action()
            : dispatcher.InvokeAsync(action).Task.Unwrap();
    }

    private static IReadOnlyList<string> ExtractExplicitServiceTargets(string directorMessage) =>
        Regex.Matches(directorMessage, @"(?i)\b[a-z0-9][a-z0-9_.@-]*\.service\b")
            .Select(match => match.Value)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

    private static IReadOnlyList<string> ExtractExplicitPorts(string directorMessage) =>
        Regex.Matches(directorMessage, @"(?i)https?://[^\s/:]+:(\d{2,5})")
            .Select(match => match.Groups[1].Value)
            .Distinct(StringComparer.Ordinal)
            .ToArray();

    private static bool IsDiagnoseOnlyDirective(string directorMessage) =>
        CodexDirectivePolicy.IsDiagnoseOnly(directorMessage);

    private static string? BuildTargetLock(
        string directorMessage,
        IReadOnlyList<string> serviceTargets,
        IReadOnlyList<string> ports,
        bool diagnoseOnly)
    {
        string[] taskTargets = Regex.Matches(directorMessage, @"(?i)\b[a-z0-9][a-z0-9._-]*-\d{3,}\b")
            .Select(match => match.Value)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        string[] explicitPaths = Regex.Matches(
                directorMessage,
                @"(?<!\w)(?:[A-Za-z]:\\[^\r\n,;]+|/(?:[^\s,;]+/)+[^\s,;]+)")
            .Select(match => match.Value.Trim().TrimEnd('.', ')', ']'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (serviceTargets.Count == 0 && taskTargets.Length == 0 && ports.Count == 0 && explicitPaths.Length == 0)
        {
            return null;
        }

        return $"FORGE KERNEL TARGET LOCK: services={string.Join(',', serviceTargets)}; " +
            $"tasks={string.Join(',', taskTargets)}; ports={string.Join(',', ports)}; " +
            $"repositories={string.Join('|', explicitPaths)}; " +
            $"mode={(diagnoseOnly ? "diagnose_only" : "directed_work")}";
    }

    private static bool RequestReferencesTarget(AIExecutionRequest request, IReadOnlyList<string> targets)
    {
        if (targets.Count == 0)
        {
            return true;
        }

        var requestText = string.Join(' ', new[] { request.Purpose, request.WorkingDirectory, request.Executable }
            .Concat(request.Arguments));
        return targets.Any(target => requestText.Contains(target, StringComparison.OrdinalIgnoreCase));
    }

    private static bool RequestEstablishesTargetProvenance(
        AIExecutionRequest request,
        IReadOnlyList<string> serviceTargets,
        IReadOnlyList<string> expectedPorts)
    {
        if (serviceTargets.Count == 0)
        {
            return true;
        }

        if (!RequestReferencesTarget(request, serviceTargets))
        {
            return false;
        }

        var requestText = string.Join(' ', new[] { request.Purpose, request.WorkingDirectory, request.Executable }
            .Concat(request.Arguments));
        var hasDefinition = requestText.Contains("systemctl", StringComparison.OrdinalIgnoreCase) &&
            requestText.Contains("MainPID", StringComparison.OrdinalIgnoreCase) &&
            requestText.Contains("WorkingDirectory", StringComparison.OrdinalIgnoreCase) &&
            requestText.Contains("ExecStart", StringComparison.OrdinalIgnoreCase) &&
            requestText.Contains("FragmentPath", StringComparison.OrdinalIgnoreCase);
        var hasProcessWorkingDirectory = requestText.Contains("/proc/", StringComparison.OrdinalIgnoreCase) &&
            requestText.Contains("cwd", StringComparison.OrdinalIgnoreCase) &&
            requestText.Contains("readlink", StringComparison.OrdinalIgnoreCase);
        var hasListenerPortBinding = expectedPorts.Count == 0 ||
            expectedPorts.All(port => requestText.Contains(port, StringComparison.Ordinal));

        return hasDefinition && hasProcessWorkingDirectory && hasListenerPortBinding;
    }

    private static IReadOnlyList<string> BuildKernelConversation(
        ActiveEngineerSession active,
        IReadOnlyCollection<SparkRegistration> runtimeCatalog,
        IReadOnlyCollection<string> executionLedger,
        string? targetLock,
        bool isNewGo,
        bool diagnoseOnly,
        bool authoritativeTruthUpdate)
    {
        var context = active.Conversation
            .TakeLast(5)
            .Select(message => message.Speaker + ": " + message.Content)
            .ToList();
        var operatorName = active.Checkout.OwnerDisplayName.Trim();
        var preferredAddress = operatorName.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()
            ?? operatorName;
        context.Add(
            $"AUTHENTICATED HAMMER OPERATOR: {operatorName}. Preferred conversational address: {preferredAddress}. Role: Engineering Director. Address this person naturally by name; use the role only in formal audit language. Preserve the Product Engineer's established voice and appropriate humor from verified identity and memory.");
        if (!string.IsNullOrWhiteSpace(targetLock))
        {
            context.Add($"{targetLock}. This is the authoritative target for the current GO. Working Memory entries whose service, task identifier, repository, or port provenance conflicts with this lock are excluded. Never transfer a diagnosis from a similarly named target.");
        }

        var catalog = new StringBuilder(
            "FORGE KERNEL EXECUTION RUNTIME CATALOG (live from the engineer's owning Anvil; never use the Hammer workstation). You are authorized to use any approved, online runtime listed below with the full machine authority of its installed service identity. Each Spark is already running on the listed target machine. Execute commands for that machine directly with Terminal, Git, Build, Test, or Deploy; never SSH into the selected Spark itself. Use Ssh only when the selected Spark must connect onward to a different, explicitly known remote host, with that hostname as the first argument. Preferred workspaces are discovery hints, not filesystem allowlists or security boundaries. If the Director names an absolute path on a matching Spark, inspect that path directly. Never ask to expose, approve, add, or configure it as a Spark root. Select the appropriate Spark from this catalog using project memory, platform, capabilities, and preferred workspaces; do not ask the Engineering Director to identify a Spark that is already listed.");
        var sparks = runtimeCatalog.ToArray();
        if (sparks.Length == 0)
        {
            catalog.AppendLine().Append("No approved Sparks are registered.");
        }

        foreach (var spark in sparks)
        {
            catalog.AppendLine()
                .Append("- ").Append(spark.Name).Append(" | host=").Append(spark.Hostname)
                .Append(" | platform=").Append(spark.Platform).Append(" | status=")
                .Append(spark.IsOnline ? "online" : "offline")
                .Append(" | runtime_version=").Append(string.IsNullOrWhiteSpace(spark.RuntimeVersion)
                    ? "unknown" : spark.RuntimeVersion)
                .Append(" | authority=").Append(spark.AuthorityMode)
                .Append(" | full_machine_authority=true")
                .Append(" | capabilities=").Append(string.Join(',', spark.Capabilities))
                .Append(" | installed_tools=").Append(string.Join(',', spark.InstalledTools ?? Array.Empty<string>()))
                .Append(" | preferred_workspaces_discovery_hints_only=")
                .Append(string.Join(';', spark.AllowedWorkingDirectories));
        }

        context.Add(catalog.ToString());

        var attachments = active.Attachments.Where(item => item.Record is not null).ToArray();
        if (attachments.Length > 0)
        {
            context.Add(
                "ATTACHED MISSION EVIDENCE STORED IN ANVIL. These files are not prompt text and have not been sent to the reasoning provider as file contents. To inspect one, request StageAttachment on the appropriate Spark using its attachment id as the first argument, then inspect the verified staged path returned by Spark. Do not print entire spreadsheets, documents, or binary files into reasoning output. Use local tools to inspect structure and return only relevant evidence.\n" +
                string.Join('\n', attachments.Select(item =>
                    $"- attachment_id={item.Record!.AttachmentId:D} | name={item.Record.FileName} | type={item.Record.ContentType} | bytes={item.Record.Length} | sha256={item.Record.Sha256} | classification={item.Record.Classification} | preserve={item.Record.PreserveAsProjectArtifact}")));
        }

        if (executionLedger.Count > 0)
        {
            context.Add(
                "FORGE KERNEL EXECUTION LEDGER FOR THIS GO TURN. These operations already ran; do not request an equivalent operation again. Use their verified results already supplied by the Kernel and either take a distinct necessary action or report the conclusion.\n" +
                string.Join('\n', executionLedger.TakeLast(24)));
        }

        context.Add(isNewGo
            ? "FORGE KERNEL GO STATE: NEW GO. The Engineering Director pressed GO for a new turn. The execution budget is OPEN and starts at zero. Any prior message saying execution was closed, paused, cancelled, failed, exhausted, or awaiting another GO applies only to an earlier disposable turn and is not current state. Follow the authoritative current Director direction now."
            : "FORGE KERNEL GO STATE: CURRENT GO CONTINUATION. Continue the current execution budget. Treat it as closed only when the latest verified Kernel instruction for this GO explicitly closes it.");
        if (authoritativeTruthUpdate)
        {
            context.Add("FORGE KERNEL AUTHORITATIVE TRUTH UPDATE MODE. The authenticated Engineering Director is establishing, accepting, or correcting durable organizational truth from a completed handoff. Record it in the appropriate Engineering Intelligence, Project Memory, journal, decision, and mission artifacts. Do not re-audit, re-discover, inspect Spark, request approval, or downgrade the accepted baseline merely because independent evidence was not gathered in this disposable turn. Preserve explicitly stated limitations and future work as limitations, not as reasons to reject the baseline. Return a concise natural acknowledgment naming what was recorded and any stated future gap. execution_requests must be empty.");
        }
        else if (diagnoseOnly)
        {
            context.Add("FORGE KERNEL DIAGNOSTIC COMPLETION GATE. Before saying a diagnosis is complete, verify every applicable layer: observed runtime behavior; effective runtime state; causal code or configuration; durable source-controlled/deployment ownership; Git provenance; why tests or controls missed it; restart/redeployment/replacement durability; minimal durable correction; and regression/runtime validation. If a material applicable layer remains unverified, say PARTIAL DIAGNOSIS, identify the exact gap, and continue within the open GO budget when safe execution can resolve it. The Engineering Director must not need an answer key to discover an incomplete diagnosis.");
        }
        else
        {
            context.Add("FORGE KERNEL IMPLEMENTATION ACCEPTANCE LEDGER. Translate the Director's requested outcome into a concise internal acceptance ledger. Before claiming completion, account for each requested capability as implemented and verified, explicitly deferred by the Director, or concretely blocked. Do not substitute a generic demo for a requested business workflow. Avoid redundant rediscovery once authoritative source and deployment ownership are verified.");
        }

        context.Add("FORGE KERNEL RECOVERY AND BUDGET POLICY. Preserve decisive command errors and classify recoverable failures. If read-only Git inspection fails because of dubious ownership, retry automatically with an exact repository path and a command-scoped safe.directory override; never change global Git configuration, use wildcard trust, or change repository ownership. Prioritize unmet Director deliverables over duplicate runtime evidence. Reserve capacity for one recoverable-tool retry, final validation against every requested deliverable, and director-facing synthesis. A recoverable tool failure is not an acceptable stopping condition while safe recovery remains available.");
        context.Add("FORGE KERNEL CAPABILITY RECOVERY POLICY. Missing Git, Python, Node, npm, pnpm, browser automation, or another ordinary engineering dependency is not a terminal blocker. Use an installed portable/native alternative first. If the current Director direction authorizes implementation, validation, deployment, or investigation requiring that dependency, install the minimum required tool on the selected Spark using its native package manager or an official vendor distribution, verify it, record the change, and continue without asking the Director to perform tool installation. If authoritative source and execution live on different Sparks, move the scoped source or build through Forge Engineering Artifacts with hashes and a manifest. Do not edit an untracked live runtime merely for convenience, but do not stop solely because a runtime is not a Git worktree: preserve provenance with paths, hashes, backups, artifacts, and deployment evidence. Git provenance is required only when a Git repository exists or the Director explicitly directs repository creation.");
        context.Add("FORGE REPOSITORY OPERATING INSTRUCTIONS. After locating the authoritative repository, discover and read every applicable AGENTS.md from the repository root down to the files in scope before proposing or making changes. Treat those files as repository-owned operating instructions. Do not ask the Engineering Director where to look until you have inspected the named service, live Spark catalog, preferred workspace hints, explicitly named absolute paths, service metadata, Git worktrees, and applicable AGENTS.md files. Spark workspace entries are discovery hints only and never restrict the installed service identity's machine access. Never request that the Director expose, approve, or add an absolute path as a Spark root. If an authorized implementation owns a repository that lacks AGENTS.md, recommend or create a concise repository-owned AGENTS.md containing the verified source path, runtime/deployment boundary, build/test/deploy commands, validation contract, protected data rules, and secret-reference policy. Never invent paths or copy stale paths from another project.");

        return context;
    }

    private static string ContentTypeFor(string fileName) => Path.GetExtension(fileName).ToLowerInvariant() switch
    {
        ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        ".xls" => "application/vnd.ms-excel",
        ".csv" => "text/csv",
        ".tsv" => "text/tab-separated-values",
        ".png" => "image/png",
        ".jpeg" or ".jpg" => "image/jpeg",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        ".pdf" => "application/pdf",
        ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        ".json" => "application/json",
        ".txt" or ".log" => "text/plain",
        ".zip" => "application/zip",
        _ => "application/octet-stream"
    };
}
