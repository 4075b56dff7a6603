/*
 * Drives the mission workflow of the selected engineer session. Each command checks that a session
 * and mission are selected and that IsBusy is clear, calls the kernel through
 * IEngineeringOperationsService, reloads the workspace with LoadWorkspaceAsync and reports the
 * outcome or the exception text in StatusMessage. LoadWorkspaceAsync reads missions, history,
 * facts, memory and the briefing from the connection stores, then publishes them into the bound
 * collections only if that session is still selected. Every 300th timer tick renews the checkout
 * leases under an interlocked flag, and Dispose winds sessions and connections down in a fixed
 * order. A helper shortens long Git stderr to a bounded excerpt.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Forge.EngineerRegistry.Abstractions;
using Forge.NodeRegistry.Abstractions;
using Forge.Onboarding.Abstractions;
using Forge.Operations.Abstractions;

namespace Forge.Hammer;

public sealed partial class MainWindowViewModel : ObservableObject, IDisposable, Forge.AI.Codex.ICodexExecutionToolHost
{
    /// <summary>
    /// Git can emit very large remote traces before the decisive stderr lines.
    /// Preserve a bounded but actionable excerpt instead of truncating solely from the end.
    /// </summary>
    private static string LimitActionableErrorEvidence(string value)
    {
        // Null, empty or whitespace-only input yields the placeholder "(none)" rather than an
        // empty string.
        if (string.IsNullOrWhiteSpace(value))
        {
            return "(none)";
        }

        var trimmed = value.Trim();
        // After trimming, text of up to 4000 characters is returned unchanged, and only longer
        // text is excerpted.
        if (trimmed.Length <= 4000)
        {
            return trimmed;
        }

        // Splitting on both CR and LF with RemoveEmptyEntries treats a CRLF pair as a single break
        // and drops blank lines, and TrimEntries strips each line.
        var lines = trimmed.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // The case-insensitive keyword match picks out lines that look like failure diagnostics,
        // wherever they sit in the output, so they survive even from the middle of a long trace.
        var actionable = lines
            .Where(line => System.Text.RegularExpressions.Regex.IsMatch(
                line,
                @"(?i)(fatal:|error:|failed|denied|not found|no such file|invalid|authentication|unauthorized|forbidden|dubious ownership|unsafe repository|safe\.directory|cannot|could not)"))
            .ToArray();
        // The order is the first 8 lines, then the matching lines, then the last 8 lines. Ordinal
        // Distinct keeps only the first occurrence of each identical line, so a matching line that
        // is also among the first 8 appears once, in its head position.
        var excerptLines = lines.Take(8)
            .Concat(actionable)
            .Concat(lines.TakeLast(8))
            .Distinct(StringComparer.Ordinal)
            .ToArray();

        var budgeted = new System.Text.StringBuilder();
        foreach (var line in excerptLines)
        {
            // The loop stops at the first line that would push the excerpt past 4000 characters,
            // counting the platform newline, and does not skip ahead. For example, at 3990
            // characters a 20-character line does not fit, so it and every later line are dropped,
            // even shorter ones.
            if (budgeted.Length + line.Length + Environment.NewLine.Length > 4000)
            {
                break;
            }

            budgeted.AppendLine(line);
        }

        // The trailer is appended after the budget check, so the returned string can exceed 4000
        // characters by the trailer's length. "N0" groups digits by the current culture, so 12345
        // prints as "12,345" in en-US.
        return budgeted.Append("[Forge preserved decisive error lines from truncated stderr; original characters: ")
            .Append(trimmed.Length.ToString("N0"))
            .Append(']')
            .ToString();
    }

    /// <summary>
    /// All four review commands share the CanReviewMission enablement and differ only in the
    /// disposition they pass to ReviewMissionAsync.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanReviewMission))]
    private Task ApproveMissionAsync() => ReviewMissionAsync(ReviewDisposition.Approved);

    [RelayCommand(CanExecute = nameof(CanReviewMission))]
    private Task RejectMissionAsync() => ReviewMissionAsync(ReviewDisposition.Rejected);

    [RelayCommand(CanExecute = nameof(CanReviewMission))]
    private Task RedirectMissionAsync() => ReviewMissionAsync(ReviewDisposition.Redirected);

    [RelayCommand(CanExecute = nameof(CanReviewMission))]
    private Task RequestChangesAsync() => ReviewMissionAsync(ReviewDisposition.ChangesRequested);

    private async Task ReviewMissionAsync(ReviewDisposition disposition)
    {
        var active = SelectedActiveSession;
        var mission = SelectedMission;
        // A missing prerequisite returns without touching IsBusy. IsBusy acts as the reentrancy
        // guard for every command in this class, so a second click while one runs does nothing.
        if (active is null || mission is null || IsBusy) return;
        IsBusy = true;
        try
        {
            // The kernel records the review first. The mission is then reloaded from the stores so
            // the review id the kernel linked can be read back for the client record.
            await ((IEngineeringOperationsService)active.Connection.Kernel).ReviewMissionAsync(mission.MissionId, disposition, ReviewFeedback);
            var reloaded = await active.Connection.Stores.GetMissionAsync(mission.MissionId)
                ?? throw new InvalidOperationException("Reviewed mission could not be reloaded from Anvil.");
            // The last entry of ReviewIds is taken as the review just recorded. An empty list
            // gives Guid.Empty through LastOrDefault, which the next line turns into an error.
            var reviewId = reloaded.ReviewIds.LastOrDefault();
            if (reviewId == Guid.Empty) throw new InvalidOperationException("The Engineer Kernel did not link the review record.");
            // The client record reuses the kernel's review id and the reloaded mission's
            // organization and engineer ids. ReviewFeedback is cleared only after this append
            // succeeds, so on failure the text remains for a retry.
            await active.Connection.Client.AppendReviewAsync(new MissionReview(
                reviewId, reloaded.OrganizationId, reloaded.EngineerId, reloaded.MissionId,
                disposition, ReviewFeedback.Trim(), active.Checkout.OwnerDisplayName, DateTimeOffset.UtcNow));
            ReviewFeedback = string.Empty;
            // Passing the mission id keeps the reviewed mission selected after the reload.
            await LoadWorkspaceAsync(active, mission.MissionId);
            StatusMessage = $"{disposition} recorded. Review, journal, timeline, Engineering Intelligence, and Project Memory are durable in Anvil.";
            return;
        }
        catch (Exception exception) { StatusMessage = exception.Message; }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// The transition commands pass a fixed reason string. The WaitOnDirector reason reads
    /// DirectorDisplayName when the command runs, not when the view model is built.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanReviewMission))]
    private Task AcknowledgeMissionAsync() => TransitionMissionAsync(
        MissionState.Acknowledged,
        "Mission acknowledged by the Product Engineer.");

    [RelayCommand(CanExecute = nameof(CanReviewMission))]
    private Task StartMissionAsync() => TransitionMissionAsync(
        MissionState.InProgress,
        "Engineering work started.");

    [RelayCommand(CanExecute = nameof(CanReviewMission))]
    private Task WaitOnDirectorAsync() => TransitionMissionAsync(
        MissionState.WaitingOnDirector,
        $"Engineer requires direction or approval from {DirectorDisplayName}.");

    [RelayCommand(CanExecute = nameof(CanReviewMission))]
    private Task ArchiveMissionAsync() => TransitionMissionAsync(
        MissionState.Archived,
        "Mission archived by the Engineering Director.");

    /// <summary>
    /// These commands are gated only by CanReviewMission, but RecordEngineerUpdateAsync also needs
    /// a non-blank EngineerUpdate and otherwise returns silently.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanReviewMission))]
    private Task ReportProgressAsync() => RecordEngineerUpdateAsync(EngineerUpdateKind.Progress);

    [RelayCommand(CanExecute = nameof(CanReviewMission))]
    private Task AskDirectorAsync() => RecordEngineerUpdateAsync(EngineerUpdateKind.Question);

    private async Task RecordEngineerUpdateAsync(EngineerUpdateKind kind)
    {
        // A blank update returns with no status message, so the click appears to do nothing.
        if (SelectedActiveSession is null || SelectedMission is null || IsBusy || string.IsNullOrWhiteSpace(EngineerUpdate)) return;
        IsBusy = true;
        try
        {
            await ((IEngineeringOperationsService)SelectedActiveSession.Connection.Kernel).RecordEngineerUpdateAsync(
                SelectedMission.MissionId,
                kind,
                EngineerUpdate.Trim());
            // The update text is cleared only after the kernel call succeeds, so it stays for a
            // retry on failure.
            EngineerUpdate = string.Empty;
            await LoadWorkspaceAsync(SelectedActiveSession, SelectedMission.MissionId);
            // Any kind other than Progress produces the clarifying-question message.
            StatusMessage = kind == EngineerUpdateKind.Progress
                ? "Progress report is durable in Anvil."
                : $"Clarifying question recorded for {DirectorDisplayName}.";
            return;
        }
        catch (Exception exception) { StatusMessage = exception.Message; }
        finally { IsBusy = false; }
    }

    [RelayCommand(CanExecute = nameof(CanRecordKnowledge))]
    private async Task RecordDecisionAsync()
    {
        // Both title and details must be non-blank. The guard repeats the CanRecordKnowledge gate
        // because the method can still run after state has changed.
        if (SelectedActiveSession is null || SelectedMission is null || IsBusy ||
            string.IsNullOrWhiteSpace(DecisionTitle) || string.IsNullOrWhiteSpace(DecisionDetails))
        {
            return;
        }

        IsBusy = true;
        try
        {
            await ((IEngineeringOperationsService)SelectedActiveSession.Connection.Kernel).RecordEngineeringDecisionAsync(
                SelectedMission.MissionId, DecisionTitle.Trim(), DecisionDetails.Trim());
            // The decision fields are cleared only on success, so a failed save leaves the user's
            // text in place.
            ClearDecision();
            await LoadWorkspaceAsync(SelectedActiveSession, SelectedMission.MissionId);
            StatusMessage = "Engineering decision recorded and Project Memory rebuilt in Anvil.";
            return;
        }
        catch (Exception exception)
        {
            StatusMessage = exception.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanRecordKnowledge))]
    private async Task PromoteKnowledgeAsync()
    {
        // Uses the same guards and the same title and details inputs as RecordDecisionAsync; only
        // the kernel operation differs.
        if (SelectedActiveSession is null || SelectedMission is null || IsBusy ||
            string.IsNullOrWhiteSpace(DecisionTitle) || string.IsNullOrWhiteSpace(DecisionDetails))
        {
            return;
        }

        IsBusy = true;
        try
        {
            await ((IEngineeringOperationsService)SelectedActiveSession.Connection.Kernel).PromoteKnowledgeAsync(
                SelectedMission.MissionId, DecisionTitle.Trim(), DecisionDetails.Trim());
            ClearDecision();
            await LoadWorkspaceAsync(SelectedActiveSession, SelectedMission.MissionId);
            StatusMessage = "Verified knowledge promoted to Engineering Intelligence and Project Memory.";
            return;
        }
        catch (Exception exception)
        {
            StatusMessage = exception.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void ClearDecision()
    {
        DecisionTitle = string.Empty;
        DecisionDetails = string.Empty;
    }

    [RelayCommand(CanExecute = nameof(CanRequestReview))]
    private async Task RequestMissionReviewAsync()
    {
        if (SelectedActiveSession is null || SelectedMission is null || IsBusy) return;
        IsBusy = true;
        try
        {
            // Blank feedback is replaced by a default submission note. Unlike ReviewMissionAsync,
            // ReviewFeedback is not cleared afterwards.
            await ((IEngineeringOperationsService)SelectedActiveSession.Connection.Kernel).RequestReviewAsync(
                SelectedMission.MissionId,
                string.IsNullOrWhiteSpace(ReviewFeedback) ? "Work submitted for Engineering Director review." : ReviewFeedback.Trim());
            await LoadWorkspaceAsync(SelectedActiveSession, SelectedMission.MissionId);
            StatusMessage = "Mission is review ready; Anvil recorded the transition, journal, intelligence, and memory update.";
            return;
        }
        catch (Exception exception)
        {
            StatusMessage = exception.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanLoadWorkspace))]
    private async Task SetWorkingStateAsync()
    {
        // Like the other commands this sets IsBusy and reports a kernel failure in StatusMessage.
        if (SelectedActiveSession is null || IsBusy) return;
        IsBusy = true;
        try
        {
            // This call targets the session's organization and engineer rather than a mission, so
            // no mission selection is needed. It is also the only command here that does not
            // reload the workspace afterwards.
            await ((IEngineeringOperationsService)SelectedActiveSession.Connection.Kernel).SetWorkingSessionAsync(
                SelectedActiveSession.Connection.Session.OrganizationId,
                SelectedActiveSession.Engineer.EngineerId,
                WorkingState);
            StatusMessage = $"{SelectedActiveSession.Engineer.DisplayName} working session changed to {WorkingState}.";
        }
        catch (Exception exception) { StatusMessage = exception.Message; }
        finally { IsBusy = false; }
    }

    private async Task TransitionMissionAsync(MissionState state, string reason)
    {
        if (SelectedActiveSession is null || SelectedMission is null || IsBusy) return;
        IsBusy = true;
        try
        {
            // The kernel receives the state and reason, and a failure shows up only as its
            // exception message in StatusMessage.
            await ((IEngineeringOperationsService)SelectedActiveSession.Connection.Kernel).TransitionMissionAsync(
                SelectedMission.MissionId, state, reason);
            await LoadWorkspaceAsync(SelectedActiveSession, SelectedMission.MissionId);
            StatusMessage = $"Mission moved to {state}; the transition is durable in Anvil.";
            return;
        }
        catch (Exception exception)
        {
            StatusMessage = exception.Message;
            return;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task LoadWorkspaceAsync(
        ActiveEngineerSession active,
        Guid? selectMissionId = null)
    {
        // The fetches run one after another, before any bound state changes. If any read throws,
        // the caller's catch handles it and the visible collections keep their earlier contents.
        // The counts passed (200, 200, 500, 50) cap how many records each store returns.
        var missions = await active.Connection.Stores.GetMissionsAsync(active.Engineer.EngineerId);
        var timeline = await active.Connection.Stores.GetTimelineAsync(active.Engineer.EngineerId, 200);
        var journal = await active.Connection.Stores.GetEntriesAsync(active.Engineer.EngineerId, 200);
        var facts = await active.Connection.Stores.GetFactsAsync(active.Engineer.EngineerId, 500);
        var reasoningSessions = await active.Connection.Stores.GetRecentAsync(active.Engineer.EngineerId, 50);
        var organizationConfiguration = await active.Connection.Stores.GetAsync(active.Connection.Session.OrganizationId);
        var operationalMemory = await ((IOperationalMemoryStore)active.Connection.Stores).GetCurrentAsync(active.Engineer.EngineerId);
        var engineerWorkingSession = await active.Connection.Stores.GetSessionAsync(active.Engineer.EngineerId);
        var kernelBriefing = await ((IEngineeringOperationsService)active.Connection.Kernel).GetDailyBriefingAsync(
            active.Engineer.EngineerId,
            active.Engineer.DisplayName);
        // The record `with` expression copies the kernel briefing with only Greeting replaced; the
        // other fields stay as the kernel returned them.
        var briefing = kernelBriefing with
        {
            Greeting = ResolveBriefingGreeting(kernelBriefing.Greeting, active.Checkout.OwnerDisplayName)
        };
        // The welcome message is added only to an empty conversation, so it appears once per
        // session. It is added before the selection check, so a background session still receives
        // it.
        if (active.Conversation.Count == 0)
        {
            var welcome = new System.Text.StringBuilder()
                .AppendLine(briefing.Greeting)
                .AppendLine()
                .Append("Current recommendation: ").AppendLine(briefing.Recommendation)
                .Append("Waiting on you: ").AppendLine(string.Join("; ", briefing.WaitingOn))
                .Append("Known blockers: ").Append(string.Join("; ", briefing.KnownBlockers))
                .ToString();
            active.Conversation.Add(new WorkspaceConversationMessage(active.Engineer.DisplayName, welcome, DateTimeOffset.Now, true));
        }

        // If the user switched sessions during the awaits, this session's results are not
        // published, so one engineer's data never replaces another's visible workspace.
        if (!ReferenceEquals(SelectedActiveSession, active))
        {
            return;
        }

        // The default workspace is the current work queue. Closed records remain
        // durable operational history and are shown in Timeline, but their charter
        // rows must never occupy Active or be selected as current work by default.
        Missions.Clear();
        foreach (var mission in missions.Where(m => !MissionAuthority.IsCharter(m)))
        {
            Missions.Add(mission);
        }

        // Selection falls back in three steps: the requested id, then the first mission in an open
        // state, then the first mission, or null when the list is empty. With selectMissionId
        // null, comparing each Guid to a null Guid? is false, so the open-state rule decides.
        SelectedMission = Missions.FirstOrDefault(item => item.MissionId == selectMissionId)
            ?? Missions.FirstOrDefault(item =>
                item.State is MissionState.Assigned or
                    MissionState.Acknowledged or
                    MissionState.InProgress or
                    MissionState.WaitingOnDirector or
                    MissionState.ReviewReady)
            ?? Missions.FirstOrDefault();
        Timeline.ReplaceWith(timeline);
        JournalEntries.ReplaceWith(journal);
        VerifiedFacts.ReplaceWith(facts);
        ReasoningSessions.ReplaceWith(reasoningSessions);
        OrganizationConfiguration = organizationConfiguration;
        // These raises make bindings re-read the derived display properties after the
        // configuration and collections are replaced.
        OnPropertyChanged(nameof(SessionAiUsageDisplay));
        OnPropertyChanged(nameof(SessionAiCost));
        OnPropertyChanged(nameof(SessionAiCostDisplay));
        OnPropertyChanged(nameof(ProviderLoadDisplay));
        OnPropertyChanged(nameof(ProviderRechargeDisplay));
        OnPropertyChanged(nameof(ProviderFundingUpdatedDisplay));
        OnPropertyChanged(nameof(GoTokenEstimateDisplay));
        OnPropertyChanged(nameof(GoCostEstimateDisplay));
        OnPropertyChanged(nameof(GoMaximumDisplay));
        OperationalMemory = operationalMemory;
        EngineerWorkingSession = engineerWorkingSession;
        Briefing = briefing;
    }

    private async Task SessionTimerTickAsync()
    {
        // Every tick refreshes elapsed times and usage displays. The lease logic below runs only
        // on some ticks.
        foreach (var active in ActiveSessions) active.RefreshElapsed();
        OnPropertyChanged(nameof(SessionAiUsageDisplay));
        OnPropertyChanged(nameof(SessionAiCost));
        OnPropertyChanged(nameof(SessionAiCostDisplay));
        OnPropertyChanged(nameof(ProviderLoadDisplay));

        // Automatically renew exact checkout leases without redispatching Go and
        // without discarding active operator context.
        if (++_secondsSinceRenewal < 300 || ActiveSessions.Count == 0) return;
        _secondsSinceRenewal = 0;
        // Exchange sets the flag to 1 and returns its old value. A nonzero result means an earlier
        // pass is still awaiting, so this tick skips; the counter is already reset, so the next
        // attempt waits another 300 ticks.
        if (Interlocked.Exchange(ref _checkoutRenewalInProgress, 1) != 0) return;

        try
        {
            // The loop iterates a snapshot because it can remove sessions from ActiveSessions.
            foreach (var active in ActiveSessions.ToArray())
            {
                try
                {
                    if (await RenewOwnedSessionAsync(active))
                    {
                        continue;
                    }

                    // A denied renewal drops the session. If it was selected, the selection moves
                    // to the first remaining session, or to null when none remain.
                    ActiveSessions.Remove(active);
                    if (ReferenceEquals(SelectedActiveSession, active))
                    {
                        SelectedActiveSession = ActiveSessions.FirstOrDefault();
                    }

                    StatusMessage = $"{active.Engineer.DisplayName}'s checkout is no longer owned by this Hammer session.";
                }
                catch (Exception exception)
                {
                    // A throwing renewal leaves the session in the list. Each failure overwrites
                    // StatusMessage, so only the last one stays visible.
                    StatusMessage = $"Could not renew {active.Engineer.DisplayName}: {exception.Message}";
                }
            }
        }
        finally
        {
            // Clearing the flag in finally means one failed pass cannot block all later renewals.
            Volatile.Write(ref _checkoutRenewalInProgress, 0);
        }

        // NotifyState runs only after a renewal pass, because removals change checkout state and
        // command availability.
        NotifyState();
    }

    private async Task<bool> RenewOwnedSessionAsync(ActiveEngineerSession active)
    {
        var decision = await active.Connection.Client.RenewAsync(
            active.Checkout,
            _clientId,
            _clientName);
        // A denial or a missing checkout both count as lost ownership. An approved decision
        // replaces the session's checkout with the renewed lease.
        if (!decision.Approved || decision.Checkout is null)
        {
            return false;
        }

        active.UpdateCheckout(decision.Checkout);
        return true;
    }

    private static string ResolveBriefingGreeting(string greeting, string operatorDisplayName)
    {
        // A blank operator name falls back to "Engineering Director", so the replacement below
        // leaves the greeting text as it was.
        var displayName = string.IsNullOrWhiteSpace(operatorDisplayName)
            ? "Engineering Director"
            : operatorDisplayName.Trim();

        if (!string.IsNullOrWhiteSpace(greeting))
        {
            // Replacement ignores case. For example, "Welcome back, engineering director." with
            // operator "Lead Engineer" becomes "Welcome back, Lead Engineer."
            var replaced = greeting.Replace(
                "Engineering Director",
                displayName,
                StringComparison.OrdinalIgnoreCase).Trim();

            if (!string.IsNullOrWhiteSpace(replaced))
            {
                return replaced;
            }
        }

        // The fallback uses the local clock: hours 0–11 give morning, 12–17 give afternoon and
        // 18–23 give evening, so 17:59 gives "Good afternoon".
        var hour = DateTime.Now.Hour;
        var part = hour < 12 ? "Good morning" : hour < 18 ? "Good afternoon" : "Good evening";
        return $"{part}, {displayName}.";
    }

    private void ActiveSessionPropertyChanged(object? sender, PropertyChangedEventArgs eventArgs)
    {
        // A directive change affects only the Go token, cost and maximum estimates.
        if (eventArgs.PropertyName == nameof(ActiveEngineerSession.Directive))
        {
            OnPropertyChanged(nameof(GoTokenEstimateDisplay));
            OnPropertyChanged(nameof(GoCostEstimateDisplay));
            OnPropertyChanged(nameof(GoMaximumDisplay));
        }

        // Work-state changes affect whether live work can be cancelled and which checkout and
        // mission commands are enabled, so the full NotifyState runs.
        if (eventArgs.PropertyName is nameof(ActiveEngineerSession.IsWorking) or
            nameof(ActiveEngineerSession.LiveWorkState))
        {
            OnPropertyChanged(nameof(CanCancelLiveWork));
            NotifyState();
        }
    }

    private void NotifyConnectionState()
    {
        OnPropertyChanged(nameof(HasConnections));
        OnPropertyChanged(nameof(IsWorkbenchVisible));
        OnPropertyChanged(nameof(CanOpenAnvilAdministration));
    }

    /// <summary>
    /// Re-raises the connection, checkout and check-in flags and asks every checkout and mission
    /// command to re-evaluate CanExecute.
    /// </summary>
    private void NotifyState()
    {
        NotifyConnectionState();
        OnPropertyChanged(nameof(CanCheckout));
        OnPropertyChanged(nameof(CanCheckIn));
        OnPropertyChanged(nameof(CanReleaseCheckout));
        CheckoutCommand.NotifyCanExecuteChanged();
        VerifyWorkspaceCommand.NotifyCanExecuteChanged();
        CheckInCommand.NotifyCanExecuteChanged();
        ReleaseCheckoutCommand.NotifyCanExecuteChanged();
        RefreshCommand.NotifyCanExecuteChanged();
        NotifyMissionCommands();
    }

    public void Dispose()
    {
        // Running work is cancelled before the temporary attachment files are deleted. Only
        // attachments flagged DeleteLocalFileAfterUpload are removed.
        foreach (var active in ActiveSessions)
        {
            active.CancelWork();
            foreach (var attachment in active.Attachments.Where(item => item.DeleteLocalFileAfterUpload))
            {
                TryDeleteTemporaryAttachment(attachment.LocalPath);
            }
        }

        // The timer is stopped before the connections are disposed, and director timers are paused
        // for every session. The session list and collections themselves are left as they are.
        _sessionTimer.Stop();
        foreach (var active in ActiveSessions)
        {
            active.PauseDirectorTimer();
        }

        foreach (var connection in Connections)
        {
            // The connections are disposed last, after every session has been cancelled and
            // paused.
            connection.Dispose();
        }
    }
}
