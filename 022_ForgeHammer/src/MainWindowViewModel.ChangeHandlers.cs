/*
 * Partial-method hooks that react to view-model property changes by raising dependent property
 * notifications, refreshing derived state and starting asynchronous loads. Picking a connection
 * triggers a refresh unless the connection form is open or a suppression counter is nonzero.
 * Picking an active session moves the PropertyChanged subscription, clears all per-session
 * collections and state, seeds a placeholder briefing, then loads the workspace. A pasted pairing
 * code with the expected prefix fills in the Anvil URL.
 */
using System;
using System.Threading;
using Forge.Operations.Abstractions;

namespace Forge.Hammer;

public sealed partial class MainWindowViewModel
{
    partial void OnPairingCodeChanged(string value)
    {
        // Only text starting with this prefix, ignoring leading whitespace and case, is parsed;
        // any other input leaves the state unchanged.
        if (!value.TrimStart().StartsWith("forge-pair:", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        try
        {
            var token = ParsePairingToken(value);
            AnvilUrl = token.AnvilUrl;
            StatusMessage = "Pairing token accepted. Anvil address and certificate identity are ready.";
        }
        catch
        {
            // An incomplete or invalid token is ignored until the user finishes entering it.
        }
    }

    partial void OnIsBusyChanged(bool value)
    {
        NotifyState();
    }

    partial void OnIsConnectionFormVisibleChanged(bool value)
    {
        NotifyConnectionState();
    }

    async partial void OnSelectedConnectionChanged(HammerConnection value)
    {
        OnPropertyChanged("OrganizationName");
        OnPropertyChanged("CanOpenAnvilAdministration");
        NotifyState();
        // Volatile.Read gives a fresh read of the suppression counter; any nonzero value skips the
        // refresh.
        if (value != null && !IsConnectionFormVisible && Volatile.Read(ref _suppressSelectedConnectionRefresh) == 0)
        {
            await RefreshAsync();
        }
    }

    partial void OnSelectedEngineerChanged(EngineerFloorItem value)
    {
        NotifyState();
    }

    partial void OnSelectedCheckoutProjectChanged(EngineeringProject value)
    {
        if (value is null)
        {
            // With no project selected, billing is switched off.
            CheckoutBillable = false;
        }

        OnPropertyChanged("HasSelectedProject");
    }

    async partial void OnSelectedActiveSessionChanged(ActiveEngineerSession value)
    {
        // Detaching from the previous session first stops its changes from reaching this view
        // model after it is replaced.
        if (_observedActiveSession is not null)
        {
            _observedActiveSession.PropertyChanged -= ActiveSessionPropertyChanged;
        }

        _observedActiveSession = value;
        if (_observedActiveSession is not null)
        {
            _observedActiveSession.PropertyChanged += ActiveSessionPropertyChanged;
        }

        NotifyState();
        OnPropertyChanged("DirectorDisplayName");
        OnPropertyChanged("WaitingOnDirectorLabel");
        OnPropertyChanged("AskDirectorLabel");
        OnPropertyChanged("SessionAiUsageDisplay");
        // These resets also run when value is null, so deselecting a session leaves the workspace
        // views empty.
        Missions.Clear();
        Timeline.Clear();
        JournalEntries.Clear();
        VerifiedFacts.Clear();
        ReasoningSessions.Clear();
        OrganizationConfiguration = null;
        Briefing = null;
        OperationalMemory = null;
        EngineerWorkingSession = null;
        SelectedMission = null;
        if (value is not null)
        {
            // A placeholder briefing with empty lists and the current UTC time is set before the
            // workspace load starts.
            Briefing = new DailyBriefing(
                value.Engineer.EngineerId,
                ResolveBriefingGreeting(string.Empty, value.Checkout.OwnerDisplayName),
                Array.Empty<string>(),
                Array.Empty<string>(),
                Array.Empty<string>(),
                string.Empty,
                DateTimeOffset.UtcNow,
                "Hammer checkout fallback");
            // Nothing awaits an async void handler, so load failures are caught here and shown as
            // the status message.
            try
            {
                await LoadWorkspaceAsync(value, default(Guid?));
            }
            catch (Exception ex)
            {
                StatusMessage = ex.Message;
            }
        }
    }

    partial void OnDirectiveChanged(string value)
    {
        OnPropertyChanged("GoTokenEstimateDisplay");
        OnPropertyChanged("GoCostEstimateDisplay");
        OnPropertyChanged("GoMaximumDisplay");
    }

    async partial void OnReasoningEngineChanged(string value)
    {
        OnPropertyChanged("IsCodexLocal");
        // Codex usage is refreshed only when the newly selected engine makes IsCodexLocal true.
        if (IsCodexLocal)
        {
            await RefreshCodexUsageAsync();
        }
    }
}
