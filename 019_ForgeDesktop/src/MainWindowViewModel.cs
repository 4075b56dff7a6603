/*
 * Drives the main desktop window with CommunityToolkit.Mvvm: it loads organizations, node counts,
 * engineer statuses and presence into observable collections, then lets the user open one
 * engineer's workspace to direct work, assign missions, record updates and decisions, and review
 * results. Every mutating mission command goes through RunOperationalAsync, which sets a busy
 * flag, calls the operations service, then reloads the workspace collections from the stores so
 * the screen shows persisted state. A dashboard mode set by ConfigureForAnvilAdministration
 * narrows organizations to one owning id, skips engineer readiness calls, and loads backup,
 * storage, version and license summaries. SelectedOrganization, SelectedEngineer and
 * SelectedMission decide what each reload fetches.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Forge.CustomerPortal.Abstractions;
using Forge.Domain;
using Forge.EngineerRegistry.Abstractions;
using Forge.Memory.Abstractions;
using Forge.NodeRegistry.Abstractions;
using Forge.OrganizationRegistry.Abstractions;
using Forge.EngineeringIntelligence.Abstractions;
using Forge.Operations.Abstractions;
using Forge.Presence.Abstractions;
using Forge.Workspace.Abstractions;
using Forge.AI.Abstractions;
using Forge.Licensing.Contracts;
using Forge.Registries.Sqlite;
using System.IO;
using Forge.Operations;
using System.Text;

namespace Forge.Desktop;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Injected collaborators, assigned once in the constructor; the registries and stores are read
    /// on reload, while the operations service performs every change to missions, sessions and
    /// engineers.
    /// </summary>
    private readonly IOrganizationRegistry _organizationRegistry;
    private readonly IOrganizationConfigurationProvider _organizationConfigurationProvider;
    private readonly IEngineerRegistry _engineerRegistry;
    private readonly INodeProvider _nodeProvider;
    private readonly INodeRegistry _nodeRegistry;
    private readonly ISparkRegistry _sparkRegistry;
    private readonly HammerTrustStore _hammerTrustStore;
    private readonly IEngineeringIntelligenceProvider _intelligenceProvider;
    private readonly IProjectMemoryProvider _memoryProvider;
    private readonly IWorkspaceProvider _workspaceProvider;
    private readonly IPresenceProvider _presenceProvider;
    private readonly ICustomerPortalProvider _customerPortalProvider;
    private readonly IAnvilBackupService _backupService;
    private readonly IOnboardingDialogService _onboardingDialogService;
    private readonly IAdministrationDialogService _administrationDialogService;
    private readonly IEngineeringOperationsService _operationsService;
    private readonly IEngineerCheckoutStore _checkoutStore;
    private readonly IMissionStore _missionStore;
    private readonly IEngineerTimelineStore _timelineStore;
    private readonly IWorkingSessionStore _sessionStore;
    private readonly IEngineeringJournal _engineeringJournal;
    private readonly IOperationalIntelligenceStore _operationalIntelligenceStore;
    private readonly IOperationalMemoryStore _operationalMemoryStore;
    private readonly IReasoningSessionTelemetryStore _reasoningSessionTelemetryStore;
    private readonly AnvilLicenseAdministrationService _licenseAdministrationService;
    /// <summary>
    /// Set only by ConfigureForAnvilAdministration; RefreshOrganizationsAsync uses it to hide other
    /// organizations, but only while IsAnvilDashboard is true.
    /// </summary>
    private Guid? _owningOrganizationId;
    [ObservableProperty] private Organization? _selectedOrganization;
    [ObservableProperty] private EngineerCardViewModel? _selectedEngineer;
    [ObservableProperty] private EngineerMission? _selectedMission;
    [ObservableProperty] private WorkspaceSnapshot? _workspace;
    [ObservableProperty] private ProjectMemory? _projectMemory;
    [ObservableProperty] private DailyBriefing? _briefing;
    [ObservableProperty] private EngineerWorkingSession? _workingSession;
    [ObservableProperty] private bool _isWorkspaceOpen;
    [ObservableProperty] private bool _isPortalOpen;
    /// <summary>
    /// Placeholder until UpdateProviderStatusAsync writes the node count and AI provider summary.
    /// </summary>
    [ObservableProperty] private string _statusText = "Waking the engineering floor...";
    /// <summary>
    /// Counted from the node registry after InitializeAsync upserts the provider's nodes, so
    /// previously registered nodes that report online are included too.
    /// </summary>
    [ObservableProperty] private int _onlineNodes;
    [ObservableProperty] private string _directiveText = string.Empty;
    [ObservableProperty] private string _newMissionTitle = string.Empty;
    [ObservableProperty] private string _newMissionObjective = string.Empty;
    [ObservableProperty] private string _newMissionProject = string.Empty;
    [ObservableProperty] private string _newMissionAcceptanceCriteria = string.Empty;
    [ObservableProperty] private MissionPriority _newMissionPriority = MissionPriority.Normal;
    [ObservableProperty] private string _engineerUpdateText = string.Empty;
    [ObservableProperty] private string _decisionTitle = string.Empty;
    [ObservableProperty] private string _decisionDetails = string.Empty;
    [ObservableProperty] private OperationalMemorySnapshot? _operationalMemory;
    /// <summary>
    /// Working memory from the latest directive exchange; cleared when another engineer is opened.
    /// </summary>
    [ObservableProperty] private WorkingMemoryPackage? _lastWorkingMemory;
    [ObservableProperty] private ReasoningSessionTelemetry? _lastReasoningSession;
    [ObservableProperty] private string _reviewNotes = string.Empty;
    [ObservableProperty] private string _operationalMessage = "Ready for direction.";
    [ObservableProperty] private bool _isOperationalBusy;
    [ObservableProperty] private bool _isAnvilDashboard;
    /// <summary>
    /// Replaced by RefreshSytatoOperationsAsync, which only runs in dashboard mode.
    /// </summary>
    [ObservableProperty] private string _sytatoOperationalMessage = "I'm checking the operational health of your engineering organization.";
    [ObservableProperty] private string _backupHealthLabel = "CHECKING";
    [ObservableProperty] private string _lastBackupLabel = "No backup report yet";
    /// <summary>
    /// Written by PopulateEngineersAsync from the cards that carry an active checkout; the
    /// dashboard message in RefreshSytatoOperationsAsync reads it, so engineers must be populated
    /// first.
    /// </summary>
    [ObservableProperty] private int _checkedOutEngineers;
    [ObservableProperty] private int _connectedHammers;
    [ObservableProperty] private int _connectedSparks;
    [ObservableProperty] private int _activeProductEngineers;
    /// <summary>
    /// Filled by the recursive file-size sum in RefreshSytatoOperationsAsync.
    /// </summary>
    [ObservableProperty] private string _storageUsageLabel = "CALCULATING";
    [ObservableProperty] private string _anvilVersionLabel = "ALPHA";
    /// <summary>
    /// Stays empty until InitializeAsync, in dashboard mode, gets a license status back.
    /// </summary>
    [ObservableProperty] private string _licenseSummary = string.Empty;

    public MainWindowViewModel(
        IOrganizationRegistry organizationRegistry,
        IOrganizationConfigurationProvider organizationConfigurationProvider,
        IEngineerRegistry engineerRegistry,
        INodeProvider nodeProvider,
        INodeRegistry nodeRegistry,
        ISparkRegistry sparkRegistry,
        HammerTrustStore hammerTrustStore,
        IEngineeringIntelligenceProvider intelligenceProvider,
        IProjectMemoryProvider memoryProvider,
        IWorkspaceProvider workspaceProvider,
        IPresenceProvider presenceProvider,
        ICustomerPortalProvider customerPortalProvider,
        IAnvilBackupService backupService,
        IOnboardingDialogService onboardingDialogService,
        IAdministrationDialogService administrationDialogService,
        IEngineeringOperationsService operationsService,
        IEngineerCheckoutStore checkoutStore,
        IMissionStore missionStore,
        IEngineerTimelineStore timelineStore,
        IWorkingSessionStore sessionStore,
        IEngineeringJournal engineeringJournal,
        IOperationalIntelligenceStore operationalIntelligenceStore,
        IOperationalMemoryStore operationalMemoryStore,
        IReasoningSessionTelemetryStore reasoningSessionTelemetryStore,
        AnvilLicenseAdministrationService licenseAdministrationService)
    {
        _organizationRegistry = organizationRegistry;
        _organizationConfigurationProvider = organizationConfigurationProvider;
        _engineerRegistry = engineerRegistry;
        _nodeProvider = nodeProvider;
        _nodeRegistry = nodeRegistry;
        _sparkRegistry = sparkRegistry;
        _hammerTrustStore = hammerTrustStore;
        _intelligenceProvider = intelligenceProvider;
        _memoryProvider = memoryProvider;
        _workspaceProvider = workspaceProvider;
        _presenceProvider = presenceProvider;
        _customerPortalProvider = customerPortalProvider;
        _backupService = backupService;
        _onboardingDialogService = onboardingDialogService;
        _administrationDialogService = administrationDialogService;
        _operationsService = operationsService;
        _checkoutStore = checkoutStore;
        _missionStore = missionStore;
        _timelineStore = timelineStore;
        _sessionStore = sessionStore;
        _engineeringJournal = engineeringJournal;
        _operationalIntelligenceStore = operationalIntelligenceStore;
        _operationalMemoryStore = operationalMemoryStore;
        _reasoningSessionTelemetryStore = reasoningSessionTelemetryStore;
        _licenseAdministrationService = licenseAdministrationService;

        // The collections are get-only, so bindings always see the same instances; contents change
        // only through Clear, Add and ReplaceWith.
        Organizations = [];
        Engineers = [];
        Intelligence = [];
        PortalProjects = [];
        Missions = [];
        Timeline = [];
        Conversation = [];
        JournalEntries = [];
        VerifiedFacts = [];
        ReasoningSessions = [];
        // Distinct drops repeated values in case two enum members share a number, giving the
        // priority picker one entry per value.
        MissionPriorities = Enum.GetValues<MissionPriority>().Distinct().ToArray();
    }

    public ObservableCollection<Organization> Organizations { get; }

    public ObservableCollection<EngineerCardViewModel> Engineers { get; }

    public ObservableCollection<IntelligenceItem> Intelligence { get; }

    public ObservableCollection<CustomerProjectView> PortalProjects { get; }

    public ObservableCollection<EngineerMission> Missions { get; }

    public ObservableCollection<EngineerTimelineEntry> Timeline { get; }

    public ObservableCollection<EphemeralReasoningMessage> Conversation { get; }

    public ObservableCollection<EngineeringJournalEntry> JournalEntries { get; }

    public ObservableCollection<VerifiedIntelligenceFact> VerifiedFacts { get; }

    public ObservableCollection<ReasoningSessionTelemetry> ReasoningSessions { get; }

    public IReadOnlyList<MissionPriority> MissionPriorities { get; }

    /// <summary>
    /// The computed properties below are not generated observables, so the partial change handlers
    /// at the end of the class raise their notifications by hand.
    /// </summary>
    public bool IsEngineeringFloorOpen => !IsPortalOpen;

    public bool IsFloorVisible => IsEngineeringFloorOpen && !IsWorkspaceOpen;

    public bool IsOperationalWorkspaceVisible => IsEngineeringFloorOpen && IsWorkspaceOpen;

    /// <summary>
    /// Upper-cased session state, or "WAITING" while no session is loaded.
    /// </summary>
    public string SessionLabel => WorkingSession?.State.ToString().ToUpperInvariant() ?? "WAITING";

    public string SelectedMissionStateLabel => SelectedMission is null ? "NO MISSION SELECTED" : Display(SelectedMission.State).ToUpperInvariant();

    /// <summary>
    /// Enables the review buttons only for a mission in ReviewReady while no operation is running;
    /// re-notified when the selected mission or the busy flag changes.
    /// </summary>
    public bool CanReviewSelectedMission => SelectedMission?.State == MissionState.ReviewReady && !IsOperationalBusy;

    public bool CanOperateEngineer => !IsAnvilDashboard;

    public string WorkspaceModeLabel => IsAnvilDashboard ? "ANVIL READ-ONLY OPERATIONS" : "PERMANENT ENGINEER WORKSPACE";

    public string WaitingOnDirectorLabel => "WAITING ON ENGINEERING DIRECTOR";

    /// <summary>
    /// Builds a read-only view from whatever record the UI passes, choosing the layout by runtime
    /// type, and shows it as a modal dialog; a null record does nothing.
    /// </summary>
    [RelayCommand]
    public void OpenRecordDetails(object? record)
    {
        if (record is null) return;

        // A string is treated as a raw identifier and shown as the body under the selected
        // engineer's name, or a fixed name when none is selected; any other type falls back to its
        // ToString text.
        OperationalRecordView detail = record switch
        {
            EngineerMission mission => BuildMissionRecord(mission),
            VerifiedIntelligenceFact fact => new OperationalRecordView(
                "VERIFIED ENGINEERING INTELLIGENCE",
                fact.Title,
                $"{fact.Type} · Verified {fact.VerifiedAt:g}",
                $"EVIDENCE\n{fact.Evidence}\n\nMISSION\n{MissionTitle(fact.MissionId)}\n\nSOURCE EVENT\n{fact.SourceEventId}"),
            EngineeringJournalEntry journal => new OperationalRecordView(
                "ENGINEERING JOURNAL",
                journal.Summary,
                $"{journal.Category} · Recorded by {journal.RecordedBy} · {ServerLocalTime.Format(journal.RecordedAt)}",
                $"DETAILS\n{journal.Details}\n\nMISSION\n{MissionTitle(journal.MissionId)}\n\nJOURNAL ENTRY\n{journal.EntryId}"),
            EngineerTimelineEntry timeline => new OperationalRecordView(
                "ENGINEER TIMELINE",
                timeline.Title,
                $"{timeline.Type} · {ServerLocalTime.Format(timeline.OccurredAt)}",
                $"DETAILS\n{timeline.Details}\n\nSOURCE\n{timeline.Source}\n\nRELATED RECORD\n{timeline.RelatedEntityId?.ToString() ?? "None"}"),
            IntelligenceItem intelligence => new OperationalRecordView(
                "ENGINEERING INTELLIGENCE",
                intelligence.Title,
                $"{intelligence.Severity} · Observed {intelligence.ObservedAt:g}",
                intelligence.Evidence),
            string identifier => new OperationalRecordView(
                "ENGINEERING RECORD",
                "Full record",
                SelectedEngineer?.Engineer.DisplayName ?? "TelraZo",
                identifier),
            _ => new OperationalRecordView("ENGINEERING RECORD", "Full record", string.Empty, record.ToString() ?? string.Empty)
        };

        // ShowDialog blocks until the record window is closed, and owning it to the main window
        // keeps it in front of that window.
        new OperationalRecordWindow(detail)
        {
            Owner = System.Windows.Application.Current.MainWindow
        }.ShowDialog();
    }

    /// <summary>
    /// Assembles the mission's plain-text report section by section; each section prints a fixed
    /// sentence when it has nothing to list, so every heading is always present.
    /// </summary>
    private OperationalRecordView BuildMissionRecord(EngineerMission mission)
    {
        var body = new StringBuilder();
        body.AppendLine("MISSION OBJECTIVE");
        // A blank objective falls back to the description.
        body.AppendLine(string.IsNullOrWhiteSpace(mission.Objective) ? mission.Description : mission.Objective);
        // The separate description section is added only when the description is non-blank and
        // differs from the objective under an exact ordinal comparison.
        if (!string.IsNullOrWhiteSpace(mission.Description) && !string.Equals(mission.Description, mission.Objective, StringComparison.Ordinal))
        {
            body.AppendLine().AppendLine("DESCRIPTION").AppendLine(mission.Description);
        }

        body.AppendLine().AppendLine("ACCEPTANCE CRITERIA");
        if (mission.Criteria.Count == 0)
        {
            body.AppendLine("No acceptance criteria were recorded.");
        }
        else
        {
            foreach (string criterion in mission.Criteria)
            {
                body.AppendLine($"• {criterion}");
            }
        }

        body.AppendLine().AppendLine("LIFECYCLE");
        body.AppendLine($"Created:   {ServerLocalTime.Format(mission.CreatedAt)}");
        body.AppendLine($"Started:   {(mission.StartedAt.HasValue ? ServerLocalTime.Format(mission.StartedAt.Value) : "Not started")}");
        body.AppendLine($"Updated:   {ServerLocalTime.Format(mission.UpdatedAt)}");
        body.AppendLine($"Completed: {(mission.CompletedAt.HasValue ? ServerLocalTime.Format(mission.CompletedAt.Value) : "Not completed")}");

        // Facts, journal and timeline come from the collections already loaded for the selected
        // engineer, not from the stores, so only records inside the reload limits (500 facts, 200
        // journal entries, 200 timeline events) can appear here.
        var verifiedFacts = VerifiedFacts.Where(item => item.MissionId == mission.MissionId).ToList();
        var missionJournal = JournalEntries.Where(item => item.MissionId == mission.MissionId).ToList();
        var missionTimeline = Timeline.Where(item => item.RelatedEntityId == mission.MissionId).ToList();

        body.AppendLine().AppendLine("CURRENT RESULTS / VERIFIED FACTS");
        if (verifiedFacts.Count == 0)
        {
            body.AppendLine("No verified mission results have been promoted yet.");
        }
        else
        {
            foreach (VerifiedIntelligenceFact fact in verifiedFacts)
            {
                body.AppendLine($"• {fact.Title}\n  {fact.Evidence}");
            }
        }

        body.AppendLine().AppendLine("MISSION JOURNAL");
        if (missionJournal.Count == 0)
        {
            body.AppendLine("No mission journal reports have been recorded yet.");
        }
        else
        {
            // Journal and timeline items are printed oldest first, whatever order they were loaded
            // in.
            foreach (EngineeringJournalEntry entry in missionJournal.OrderBy(item => item.RecordedAt))
            {
                body.AppendLine($"• [{ServerLocalTime.Format(entry.RecordedAt)}] {entry.Summary}\n  {entry.Details}");
            }
        }

        body.AppendLine().AppendLine("MISSION TIMELINE");
        if (missionTimeline.Count == 0)
        {
            body.AppendLine("No mission timeline events have been recorded yet.");
        }
        else
        {
            foreach (EngineerTimelineEntry entry in missionTimeline.OrderBy(item => item.OccurredAt))
            {
                body.AppendLine($"• [{ServerLocalTime.Format(entry.OccurredAt)}] {entry.Title}\n  {entry.Details}");
            }
        }

        body.AppendLine().AppendLine("RELATED RECORDS");
        // These lines print only the counts of linked ids on the mission, not the records
        // themselves.
        body.AppendLine($"Engineering decisions: {mission.EngineeringDecisionIds.Count}");
        body.AppendLine($"Journal entries:       {mission.JournalEntryIds.Count}");
        body.AppendLine($"Reasoning sessions:    {mission.ReasoningSessionIds.Count}");
        body.AppendLine($"Reviews:               {mission.ReviewIds.Count}");
        body.AppendLine($"Mission ID:            {mission.MissionId}");

        // TrimEnd removes the trailing newline left by the last AppendLine.
        return new OperationalRecordView(
            "MISSION RECORD",
            mission.Title,
            $"{mission.Project} · {mission.Priority} · {Display(mission.State)} · Version {mission.Version}",
            body.ToString().TrimEnd());
    }

    /// <summary>
    /// Looks the id up only in the loaded Missions list; an id that is not there, such as a charter
    /// mission filtered out on reload, comes back as the bare Guid text.
    /// </summary>
    private string MissionTitle(Guid? missionId)
    {
        if (!missionId.HasValue)
        {
            return "Not linked to a mission";
        }

        EngineerMission? mission = Missions.FirstOrDefault(item => item.MissionId == missionId.Value);
        return mission is null ? missionId.Value.ToString() : $"{mission.Title} ({mission.MissionId})";
    }

    /// <summary>
    /// Needs to run before InitializeAsync, which reads IsAnvilDashboard and the owning id while
    /// loading organizations and engineers.
    /// </summary>
    public void ConfigureForAnvilAdministration(bool enabled, Guid? owningOrganizationId = null)
    {
        IsAnvilDashboard = enabled;
        _owningOrganizationId = owningOrganizationId;
        // These two properties are computed from IsAnvilDashboard and have no generated change
        // handler, so they are notified here.
        OnPropertyChanged(nameof(CanOperateEngineer));
        OnPropertyChanged(nameof(WorkspaceModeLabel));
    }

    /// <summary>
    /// Startup order matters: the node registry is initialized before nodes are upserted,
    /// organizations load first so an organization is selected, and OnlineNodes is set before
    /// UpdateProviderStatusAsync writes it into StatusText.
    /// </summary>
    public async Task InitializeAsync()
    {
        await _nodeRegistry.InitializeAsync();
        await RefreshOrganizationsAsync();
        // Statuses are fetched once and handed to PopulateEngineersAsync as a lookup keyed by
        // engineer id.
        var statuses = await _nodeProvider.GetEngineerStatusesAsync();
        var nodes = await _nodeProvider.GetNodesAsync();
        foreach (var node in nodes)
        {
            await _nodeRegistry.UpsertAsync(node);
        }

        var registeredNodes = await _nodeRegistry.GetNodesAsync();
        OnlineNodes = registeredNodes.Count(node => node.IsOnline);
        await PopulateEngineersAsync(SelectedOrganization, statuses);
        await UpdateProviderStatusAsync();

        // Sytato operations and the license summary are loaded only for the Anvil dashboard. The
        // dashboard flag must be set before this call.
        if (IsAnvilDashboard)
        {
            await RefreshSytatoOperationsAsync();
            // A null status leaves LicenseSummary empty.
            AnvilLicenseStatusResponse? status = await _licenseAdministrationService.GetStatusAsync(true);
            if (status is not null)
            {
                // Grace status shows the remaining days, for example "LICENSE GRACE · 5 DAYS"; any
                // other status shows its upper-cased name.
                LicenseSummary = status.License.Status == AnvilLicenseStatus.Grace
                    ? $"LICENSE GRACE · {status.GraceDaysRemaining} DAYS"
                    : "LICENSE · " + status.License.Status.ToString().ToUpperInvariant();
            }
        }
    }

    /// <summary>
    /// Opens the administration dialog and, once it closes, reloads organizations and the engineer
    /// cards, since organizations may have changed.
    /// </summary>
    [RelayCommand]
    private async Task ShowAdministrationAsync()
    {
        await _administrationDialogService.ShowAsync();
        await RefreshOrganizationsAsync(SelectedOrganization?.Id);
        // The previous selection is passed by id and matched in the reloaded list. Nothing is
        // repopulated when no organization is left.
        if (SelectedOrganization is not null)
        {
            var statuses = await _nodeProvider.GetEngineerStatusesAsync();
            await PopulateEngineersAsync(SelectedOrganization!, statuses);
            await UpdateProviderStatusAsync();
        }
    }

    /// <summary>
    /// Switches organization: provider status first, then the engineer cards, then any open
    /// workspace is closed because its engineer belongs to the previous organization.
    /// </summary>
    [RelayCommand]
    private async Task SelectOrganizationAsync(Organization organization)
    {
        SelectedOrganization = organization;
        await UpdateProviderStatusAsync();
        var statuses = await _nodeProvider.GetEngineerStatusesAsync();
        await PopulateEngineersAsync(organization, statuses);
        CloseWorkspace();

        // The portal list is reloaded only while the portal is showing.
        if (IsPortalOpen)
        {
            await LoadPortalAsync();
        }
    }

    /// <summary>
    /// Opens one engineer's workspace; outside dashboard mode the engineer is first made ready
    /// through the operations service, while the dashboard only reads stored records.
    /// </summary>
    [RelayCommand]
    private async Task OpenEngineerAsync(EngineerCardViewModel engineer)
    {
        SelectedEngineer = engineer;
        if (!IsAnvilDashboard)
        {
            await _operationsService.EnsureEngineerReadyAsync(
                engineer.Engineer.OrganizationId,
                engineer.Engineer.EngineerId,
                engineer.Engineer.DisplayName,
                engineer.Engineer.ProductOwnership);
        }

        Workspace = await _workspaceProvider.GetWorkspaceAsync(engineer.Engineer.EngineerId);
        ProjectMemory = await _memoryProvider.GetForEngineerAsync(engineer.Engineer.EngineerId);

        // Intelligence is filled here and loaded again by the workspace reload below.
        Intelligence.Clear();
        foreach (IntelligenceItem item in await _intelligenceProvider.GetForEngineerAsync(engineer.Engineer.EngineerId))
        {
            Intelligence.Add(item);
        }

        // The workspace flag is set before the reload so the visibility properties update while
        // the collections fill.
        IsWorkspaceOpen = true;
        await ReloadOperationalWorkspaceAsync();
        // The directive box is prefilled with a greeting template outside dashboard mode, for
        // example "Morning Ada." followed by a mission prompt.
        DirectiveText = IsAnvilDashboard ? string.Empty : "Morning " + engineer.Engineer.DisplayName + ".\n\nToday's mission...";
        NewMissionProject = engineer.Engineer.ProductOwnership;
        Conversation.Clear();
        LastWorkingMemory = null;
        LastReasoningSession = null;
        OperationalMessage = IsAnvilDashboard
            ? "Viewing " + engineer.Engineer.DisplayName + "'s durable Anvil record. Use Hammer to direct work."
            : engineer.Engineer.DisplayName + "'s permanent workspace is ready.";
    }

    /// <summary>
    /// Clears the selection and every per-engineer collection so the next engineer does not show
    /// the previous one's missions, timeline or conversation.
    /// </summary>
    [RelayCommand]
    private void CloseWorkspace()
    {
        IsWorkspaceOpen = false;
        SelectedEngineer = null;
        SelectedMission = null;
        Missions.Clear();
        Timeline.Clear();
        Conversation.Clear();
        JournalEntries.Clear();
        VerifiedFacts.Clear();
        ReasoningSessions.Clear();
    }

    /// <summary>
    /// Hides the portal and workspace without clearing any selection or collection.
    /// </summary>
    [RelayCommand]
    private void ShowEngineeringFloor()
    {
        IsPortalOpen = false;
        IsWorkspaceOpen = false;
    }

    [RelayCommand]
    private async Task ShowCustomerPortalAsync()
    {
        IsWorkspaceOpen = false;
        IsPortalOpen = true;
        await LoadPortalAsync();
    }

    /// <summary>
    /// Sends the directive text to the selected engineer, linked to the selected mission when one
    /// is chosen.
    /// </summary>
    [RelayCommand]
    private async Task SendDirectiveAsync()
    {
        if (SelectedEngineer is null || string.IsNullOrWhiteSpace(DirectiveText))
        {
            OperationalMessage = "Write a directive before sending it.";
            return;
        }

        await RunOperationalAsync(async () =>
        {
            DirectiveExchange exchange = await _operationsService.DirectAsync(
                SelectedEngineer.Engineer.OrganizationId,
                SelectedEngineer.Engineer.EngineerId,
                SelectedEngineer.Engineer.DisplayName,
                DirectiveText,
                SelectedMission?.MissionId);
            // The conversation then holds only this exchange, the directive and its response;
            // earlier exchanges are not kept.
            Conversation.ReplaceWith([exchange.Directive, exchange.Response]);
            LastWorkingMemory = exchange.WorkingMemory;
            LastReasoningSession = exchange.Telemetry;
            DirectiveText = string.Empty;
            OperationalMessage = "Reasoning session ended. Director direction is in the timeline; transient exchange was discarded.";
        });
    }

    /// <summary>
    /// Assigns a mission in three steps: create it, send it to the engineer as a directive linked
    /// to the new mission, and move it to Acknowledged.
    /// </summary>
    [RelayCommand]
    private async Task AssignMissionAsync()
    {
        if (SelectedEngineer is null || string.IsNullOrWhiteSpace(NewMissionTitle) || string.IsNullOrWhiteSpace(NewMissionObjective))
        {
            OperationalMessage = "Mission title and objective are required.";
            return;
        }

        await RunOperationalAsync(async () =>
        {
            // Criteria are one per line; entries are trimmed and blank lines dropped, so
            // "a\r\n\r\n b " becomes ["a", "b"].
            string[] criteria = NewMissionAcceptanceCriteria.Split(['\r', '\n'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            EngineerMission mission = await _operationsService.AssignMissionAsync(new MissionAssignment(
                SelectedEngineer.Engineer.OrganizationId,
                SelectedEngineer.Engineer.EngineerId,
                string.IsNullOrWhiteSpace(NewMissionProject) ? SelectedEngineer.Engineer.ProductOwnership : NewMissionProject,
                NewMissionTitle,
                NewMissionPriority,
                NewMissionObjective,
                criteria));
            // If this call or the transition fails, the mission already exists, the form is not
            // cleared, and the exception text appears in OperationalMessage.
            await _operationsService.DirectAsync(SelectedEngineer.Engineer.OrganizationId, SelectedEngineer.Engineer.EngineerId,
                SelectedEngineer.Engineer.DisplayName, "New mission: " + mission.Title + ". " + mission.Objective, mission.MissionId);
            await _operationsService.TransitionMissionAsync(mission.MissionId, MissionState.Acknowledged, "Engineer acknowledged the mission through the active transport.");
            NewMissionTitle = string.Empty;
            NewMissionObjective = string.Empty;
            NewMissionAcceptanceCriteria = string.Empty;
            NewMissionPriority = MissionPriority.Normal;
            OperationalMessage = "Mission assigned, acknowledged, and added to the permanent queue.";
        });
    }

    /// <summary>
    /// Progress reports and clarifying questions share one path and differ only in the update kind
    /// passed.
    /// </summary>
    [RelayCommand]
    private Task ReportProgressAsync() => RecordEngineerUpdateAsync(EngineerUpdateKind.ProgressReport);

    [RelayCommand]
    private Task AskAlviriaAsync() => RecordEngineerUpdateAsync(EngineerUpdateKind.ClarifyingQuestion);

    /// <summary>
    /// Decisions and promoted knowledge read the same DecisionTitle and DecisionDetails inputs and
    /// need a selected mission.
    /// </summary>
    [RelayCommand]
    private async Task RecordDecisionAsync()
    {
        if (SelectedMission is null || string.IsNullOrWhiteSpace(DecisionTitle) || string.IsNullOrWhiteSpace(DecisionDetails))
        {
            OperationalMessage = "Select a mission and provide the decision title and evidence.";
            return;
        }

        await RunOperationalAsync(async () =>
        {
            await _operationsService.RecordEngineeringDecisionAsync(SelectedMission.MissionId, DecisionTitle, DecisionDetails);
            DecisionTitle = string.Empty;
            DecisionDetails = string.Empty;
            OperationalMessage = "Engineering decision verified, linked, and preserved.";
        });
    }

    [RelayCommand]
    private async Task PromoteKnowledgeAsync()
    {
        if (SelectedMission is null || string.IsNullOrWhiteSpace(DecisionTitle) || string.IsNullOrWhiteSpace(DecisionDetails))
        {
            OperationalMessage = "Select a mission and provide a knowledge title with verified evidence.";
            return;
        }

        await RunOperationalAsync(async () =>
        {
            await _operationsService.PromoteKnowledgeAsync(SelectedMission.MissionId, DecisionTitle, DecisionDetails);
            DecisionTitle = string.Empty;
            DecisionDetails = string.Empty;
            OperationalMessage = "Knowledge explicitly promoted into permanent engineering memory.";
        });
    }

    [RelayCommand]
    private Task AcknowledgeMissionAsync() => TransitionSelectedMissionAsync(MissionState.Acknowledged, "Mission acknowledged by the engineer.");

    [RelayCommand]
    private Task StartMissionAsync() => TransitionSelectedMissionAsync(MissionState.InProgress, "Active engineering work started.");

    [RelayCommand]
    private Task WaitOnAlviriaAsync() => TransitionSelectedMissionAsync(MissionState.WaitingOnAlviria, "Engineer requires direction or approval from the Engineering Director.");

    /// <summary>
    /// Review readiness goes through RequestReviewAsync instead of a plain state transition.
    /// </summary>
    [RelayCommand]
    private async Task MarkReviewReadyAsync()
    {
        if (SelectedMission is null)
        {
            OperationalMessage = "Select a mission first.";
            return;
        }

        await RunOperationalAsync(async () =>
        {
            await _operationsService.RequestReviewAsync(SelectedMission.MissionId, "Work is ready for Engineering Director review.");
            OperationalMessage = "Engineering Director review requested and preserved by the Engineer Kernel.";
        });
    }

    [RelayCommand]
    private Task ArchiveMissionAsync() => TransitionSelectedMissionAsync(MissionState.Archived, "Mission archived from the active queue.");

    /// <summary>
    /// The four review commands differ only in disposition; each sends the current ReviewNotes.
    /// </summary>
    [RelayCommand]
    private Task ApproveMissionAsync() => ReviewSelectedMissionAsync(ReviewDisposition.Approved);

    [RelayCommand]
    private Task RejectMissionAsync() => ReviewSelectedMissionAsync(ReviewDisposition.Rejected);

    [RelayCommand]
    private Task RedirectMissionAsync() => ReviewSelectedMissionAsync(ReviewDisposition.Redirected);

    [RelayCommand]
    private Task RequestChangesAsync() => ReviewSelectedMissionAsync(ReviewDisposition.ChangesRequested);

    /// <summary>
    /// This runs outside RunOperationalAsync, so it does not set the busy flag or reload the
    /// workspace. A failure here is reported in OperationalMessage.
    /// </summary>
    [RelayCommand]
    private async Task SetWorkingSessionAsync(WorkingSessionState state)
    {
        if (SelectedEngineer is null) return;
        try
        {
            WorkingSession = await _operationsService.SetWorkingSessionAsync(
                SelectedEngineer.Engineer.OrganizationId,
                SelectedEngineer.Engineer.EngineerId,
                state);
            OnPropertyChanged(nameof(SessionLabel));
            OperationalMessage = "Working session is now " + Display(state) + ". Presence and operational health remain separate.";
        }
        catch (Exception exception) { OperationalMessage = exception.Message; }
    }

    /// <summary>
    /// The engineer list is reloaded only when the wizard reports success.
    /// </summary>
    [RelayCommand]
    private async Task OnboardEngineerAsync()
    {
        if (await _onboardingDialogService.ShowWizardAsync(SelectedOrganization))
        {
            await ReloadAfterOnboardingAsync();
        }
    }

    [RelayCommand]
    private async Task ImportEngineerAsync()
    {
        if (await _onboardingDialogService.ImportPackageAsync())
        {
            await ReloadAfterOnboardingAsync();
        }
    }

    /// <summary>
    /// Shared body of the simple state-change commands; the reason text is passed with the
    /// transition.
    /// </summary>
    private async Task TransitionSelectedMissionAsync(MissionState state, string reason)
    {
        if (SelectedMission is null)
        {
            OperationalMessage = "Select a mission first.";
            return;
        }

        await RunOperationalAsync(async () =>
        {
            await _operationsService.TransitionMissionAsync(SelectedMission.MissionId, state, reason);
            OperationalMessage = "Mission moved to " + Display(state) + ".";
        });
    }

    /// <summary>
    /// The notes are cleared only after the review call succeeds, so they remain for a retry after
    /// a failure.
    /// </summary>
    private async Task ReviewSelectedMissionAsync(ReviewDisposition disposition)
    {
        if (SelectedMission is null)
        {
            OperationalMessage = "Select review-ready work first.";
            return;
        }

        await RunOperationalAsync(async () =>
        {
            await _operationsService.ReviewMissionAsync(SelectedMission.MissionId, disposition, ReviewNotes);
            ReviewNotes = string.Empty;
            OperationalMessage = Display(disposition) + " recorded in the Engineering Journal.";
        });
    }

    private async Task RecordEngineerUpdateAsync(EngineerUpdateKind kind)
    {
        if (SelectedMission is null || string.IsNullOrWhiteSpace(EngineerUpdateText))
        {
            OperationalMessage = "Select a mission and write the engineer update first.";
            return;
        }

        await RunOperationalAsync(async () =>
        {
            await _operationsService.RecordEngineerUpdateAsync(SelectedMission.MissionId, kind, EngineerUpdateText);
            EngineerUpdateText = string.Empty;
            // A clarifying question gets a different confirmation from a progress report.
            OperationalMessage = kind == EngineerUpdateKind.ClarifyingQuestion
                ? "Clarifying question preserved; the mission is waiting on the Engineering Director."
                : "Progress verified and added to the permanent engineering history.";
        });
    }

    /// <summary>
    /// Wraps every mutating workspace command: the busy flag disables review actions, the workspace
    /// reload after the operation shows what was persisted, and an exception from either step
    /// becomes OperationalMessage.
    /// </summary>
    private async Task RunOperationalAsync(Func<Task> operation)
    {
        IsOperationalBusy = true;
        try
        {
            await operation();
            // If this reload throws, the operation's own success message is replaced by the
            // exception text even though the change was made.
            await ReloadOperationalWorkspaceAsync();
        }
        catch (Exception exception)
        {
            OperationalMessage = exception.Message;
        }
        finally
        {
            // The busy flag is cleared on success and on failure alike.
            IsOperationalBusy = false;
        }
    }

    /// <summary>
    /// Reloads every per-engineer collection and value from the stores; does nothing when no
    /// engineer is selected.
    /// </summary>
    private async Task ReloadOperationalWorkspaceAsync()
    {
        if (SelectedEngineer is null) return;
        EngineerProfile engineer = SelectedEngineer.Engineer;
        // The mission id is captured first because ReplaceWith loads new mission instances, so the
        // old selection has to be found again by id.
        Guid? selectedMissionId = SelectedMission?.MissionId;

        // Charter missions are left out of the visible queue.
        Missions.ReplaceWith((await _missionStore.GetMissionsAsync(engineer.EngineerId, false))
            .Where(mission => !MissionAuthority.IsCharter(mission)));
        // A previous selection that is no longer present falls back to the first mission of any
        // state; with no previous selection, the first mission whose state orders at or before
        // ReviewReady is chosen, which relies on the enum's declaration order.
        SelectedMission = selectedMissionId.HasValue
            ? Missions.FirstOrDefault(mission => mission.MissionId == selectedMissionId.Value) ?? Missions.FirstOrDefault()
            : Missions.FirstOrDefault(mission => mission.State <= MissionState.ReviewReady);
        // Fixed limits: 200 timeline events and journal entries, 500 facts, 50 reasoning sessions.
        Timeline.ReplaceWith(await _timelineStore.GetTimelineAsync(engineer.EngineerId, 200));
        JournalEntries.ReplaceWith(await _engineeringJournal.GetEntriesAsync(engineer.EngineerId, 200));
        WorkingSession = await _sessionStore.GetSessionAsync(engineer.EngineerId);
        Briefing = await _operationsService.GetDailyBriefingAsync(engineer.EngineerId, engineer.DisplayName);
        OperationalMemory = await _operationalMemoryStore.GetCurrentAsync(engineer.EngineerId);
        VerifiedFacts.ReplaceWith(await _operationalIntelligenceStore.GetFactsAsync(engineer.EngineerId, 500));
        ProjectMemory = await _memoryProvider.GetForEngineerAsync(engineer.EngineerId);
        Intelligence.ReplaceWith(await _intelligenceProvider.GetForEngineerAsync(engineer.EngineerId));
        ReasoningSessions.ReplaceWith(await _reasoningSessionTelemetryStore.GetRecentAsync(engineer.EngineerId, 50));
        // Keeps the session set by a directive exchange; otherwise shows the first recent session
        // loaded.
        LastReasoningSession ??= ReasoningSessions.FirstOrDefault();
    }

    /// <summary>
    /// Rebuilds the engineer cards for an organization; the list is emptied first, so a null
    /// organization leaves it empty.
    /// </summary>
    private async Task PopulateEngineersAsync(Organization? organization, IReadOnlyDictionary<Guid, EngineerStatus> statuses)
    {
        Engineers.Clear();
        if (organization is null) return;

        IReadOnlyList<EngineerProfile> registeredEngineers = await _engineerRegistry.GetEngineersAsync(organization.Id);
        Guid[] engineerIds = registeredEngineers.Select(engineer => engineer.EngineerId).ToArray();
        IReadOnlyDictionary<Guid, PresenceSnapshot> presence = await _presenceProvider.GetPresenceAsync(
            new PresenceSubscription(organization.Id, engineerIds));

        // The boolean sort key puts a built-in engineer named "sentinel" (any case) first, and the
        // rest follow by display name ignoring case.
        foreach (EngineerProfile engineer in registeredEngineers.OrderByDescending(engineer => engineer.IsBuiltIn && engineer.Name.Equals("sentinel", StringComparison.OrdinalIgnoreCase)).ThenBy(engineer => engineer.DisplayName, StringComparer.OrdinalIgnoreCase))
        {
            // Readiness is ensured only outside dashboard mode.
            if (!IsAnvilDashboard)
            {
            try
            {
                await _operationsService.EnsureEngineerReadyAsync(
                    organization.Id,
                    engineer.EngineerId,
                    engineer.DisplayName,
                    engineer.ProductOwnership);
            }
            catch (InvalidOperationException ex) when (ex.Message.EndsWith("Engineering is blocked.", StringComparison.Ordinal))
            {
                OperationalMessage = engineer.DisplayName + ": " + ex.Message;
            }
            }

            // An engineer with no reported status gets an Offline placeholder with zero counters.
            EngineerStatus status = statuses.TryGetValue(engineer.EngineerId, out EngineerStatus? registeredStatus)
                ? registeredStatus
                : new EngineerStatus(
                    engineer.EngineerId,
                    EngineerOperationalStatus.Offline,
                    string.Empty,
                    "No execution runtime is online",
                    0,
                    0,
                    DateTimeOffset.UtcNow);
            // Missing presence becomes an Unavailable snapshot that expires 30 seconds after it is
            // created.
            PresenceSnapshot liveness = presence.TryGetValue(engineer.EngineerId, out PresenceSnapshot? livenessSnapshot)
                ? livenessSnapshot
                : new PresenceSnapshot(
                    organization.Id,
                    engineer.EngineerId,
                    EngineerActivity.Unavailable,
                    "No active Hammer presence",
                    DateTimeOffset.UtcNow,
                    DateTimeOffset.UtcNow.AddSeconds(30));
            // Each card also looks up that engineer's active checkout, one store call per
            // engineer.
            Engineers.Add(new EngineerCardViewModel(engineer, status, liveness, await _checkoutStore.GetActiveAsync(engineer.EngineerId)));
        }

        // Both counts are taken from the cards just built, so they cover only the selected
        // organization.
        CheckedOutEngineers = Engineers.Count(item => item.Checkout is not null);
        ActiveProductEngineers = Engineers.Count;
    }

    /// <summary>
    /// Fills the dashboard's operations labels; any exception switches the health label to
    /// ATTENTION REQUIRED, while labels already set earlier in this run keep their new values.
    /// </summary>
    private async Task RefreshSytatoOperationsAsync()
    {
        try
        {
            AnvilBackupHealth? health = await _backupService.GetHealthAsync();
            IReadOnlyList<AnvilBackupArchive> backups = await _backupService.GetBackupsAsync();
            // Hammer and Spark counts are refreshed only when an organization is selected; revoked
            // Hammers and offline Sparks are not counted.
            if (SelectedOrganization is not null)
            {
                var hammers = await _hammerTrustStore.GetTrustedAsync(SelectedOrganization.Id);
                ConnectedHammers = hammers.Count(item => !item.Revoked);
                var sparks = await _sparkRegistry.GetSparksAsync(SelectedOrganization.Id);
                ConnectedSparks = sparks.Count(item => item.IsOnline);
            }

            // Storage is the recursive sum of every file size under the shared application data
            // "Forge" folder, or zero when the folder does not exist.
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Forge");
            long totalBytes = Directory.Exists(root)
                ? Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).Sum(path => new FileInfo(path).Length)
                : 0;
            // Below 1 GiB the size is shown in megabytes with one decimal, otherwise in gigabytes:
            // 524288000 bytes gives "500.0 MB", 2147483648 gives "2.0 GB".
            StorageUsageLabel = totalBytes < 1024L * 1024 * 1024
                ? $"{totalBytes / 1048576.0:N1} MB"
                : $"{totalBytes / 1073741824.0:N1} GB";
            // Uses the first three version parts, for example "1.4.2", falling back to "ALPHA"
            // when the assembly has no version.
            AnvilVersionLabel = typeof(MainWindowViewModel).Assembly.GetName().Version?.ToString(3) ?? "ALPHA";
            BackupHealthLabel = health?.Status.ToUpperInvariant() ?? "NOT YET VERIFIED";
            // The first archive the service returns is reported as the last backup.
            AnvilBackupArchive? last = backups.FirstOrDefault();
            LastBackupLabel = last is null ? "No validated backup" : ServerLocalTime.Format(last.CreatedAt);
            // A status equal to "Healthy" in any case gives the protected message with
            // pluralization: 1 gives "1 Product Engineer is", 3 gives "3 Product Engineers are".
            SytatoOperationalMessage = health?.Status.Equals("Healthy", StringComparison.OrdinalIgnoreCase) == true
                ? $"Your organization is protected. {CheckedOutEngineers} Product Engineer{(CheckedOutEngineers == 1 ? " is" : "s are")} currently checked out."
                : "Backup protection needs your attention. Open Administration → Backups for the validation details.";
        }
        catch (Exception ex)
        {
            BackupHealthLabel = "ATTENTION REQUIRED";
            SytatoOperationalMessage = "I couldn't verify backup health: " + ex.Message;
        }
    }

    /// <summary>
    /// Reads OnlineNodes, so it shows a stale count if called before InitializeAsync sets it.
    /// </summary>
    private async Task UpdateProviderStatusAsync()
    {
        if (SelectedOrganization is null)
        {
            StatusText = $"{OnlineNodes} engineers available - AI not configured";
            return;
        }

        var configuration = await _organizationConfigurationProvider.GetAsync(SelectedOrganization.Id);
        // Without stored configuration the text says the AI is not configured.
        StatusText = configuration is null
            ? $"{OnlineNodes} engineers available - AI not configured"
            : $"{OnlineNodes} engineers available - {configuration.ProviderProfile} ({configuration.Model})";
    }

    /// <summary>
    /// Reloads the organization list and restores the selection by id, falling back to the first
    /// organization; the selection becomes null when the list is empty.
    /// </summary>
    private async Task RefreshOrganizationsAsync(Guid? selectedOrganizationId = null)
    {
        Organizations.Clear();
        foreach (var organization in await _organizationRegistry.GetOrganizationsAsync())
        {
            // Other organizations are hidden only in dashboard mode with an owning id set.
            if (IsAnvilDashboard && _owningOrganizationId is not null && organization.Id != _owningOrganizationId.Value)
            {
                continue;
            }

            Organizations.Add(organization);
        }

        SelectedOrganization = selectedOrganizationId is null
            ? Organizations.FirstOrDefault()
            : Organizations.FirstOrDefault(organization => organization.Id == selectedOrganizationId.Value) ?? Organizations.FirstOrDefault();
    }

    /// <summary>
    /// Cleared first so that having no organization leaves the portal empty instead of showing the
    /// previous organization's projects.
    /// </summary>
    private async Task LoadPortalAsync()
    {
        PortalProjects.Clear();
        if (SelectedOrganization is null)
        {
            return;
        }

        PortalProjects.ReplaceWith(await _customerPortalProvider.GetProjectsAsync(SelectedOrganization.Id));
    }

    /// <summary>
    /// After onboarding or import, reloads organizations and engineer cards, and the portal only
    /// while it is showing.
    /// </summary>
    private async Task ReloadAfterOnboardingAsync()
    {
        await RefreshOrganizationsAsync(SelectedOrganization?.Id);
        var statuses = await _nodeProvider.GetEngineerStatusesAsync();
        await PopulateEngineersAsync(SelectedOrganization, statuses);
        if (IsPortalOpen)
        {
            await LoadPortalAsync();
        }
    }

    /// <summary>
    /// Both visibility properties depend on the workspace and portal flags, so either flag's change
    /// raises both.
    /// </summary>
    private void NotifyVisibility()
    {
        OnPropertyChanged(nameof(IsFloorVisible));
        OnPropertyChanged(nameof(IsOperationalWorkspaceVisible));
    }

    /// <summary>
    /// These partial methods are the change hooks the toolkit's ObservableProperty generator calls
    /// after each property changes.
    /// </summary>
    partial void OnSelectedMissionChanged(EngineerMission? value)
    {
        OnPropertyChanged(nameof(SelectedMissionStateLabel));
        OnPropertyChanged(nameof(CanReviewSelectedMission));
    }

    partial void OnWorkingSessionChanged(EngineerWorkingSession? value) => OnPropertyChanged(nameof(SessionLabel));

    partial void OnIsWorkspaceOpenChanged(bool value) => NotifyVisibility();

    partial void OnIsPortalOpenChanged(bool value)
    {
        OnPropertyChanged(nameof(IsEngineeringFloorOpen));
        NotifyVisibility();
    }

    /// <summary>
    /// The busy flag is part of CanReviewSelectedMission, so the review buttons refresh whenever an
    /// operation starts or ends.
    /// </summary>
    partial void OnIsOperationalBusyChanged(bool value) => OnPropertyChanged(nameof(CanReviewSelectedMission));

    /// <summary>
    /// Multi-word states get spaced labels; every other state falls back to its enum name.
    /// </summary>
    private static string Display(MissionState state) => state switch
    {
        MissionState.InProgress => "In Progress",
        MissionState.WaitingOnAlviria => "Waiting on Engineering Director",
        MissionState.ReviewReady => "Review Ready",
        _ => state.ToString()
    };

    private static string Display(WorkingSessionState state) => state.ToString();

    /// <summary>
    /// ChangesRequested is shown as "Request Changes"; other dispositions use their enum name.
    /// </summary>
    private static string Display(ReviewDisposition disposition) => disposition == ReviewDisposition.ChangesRequested
        ? "Request Changes"
        : disposition.ToString();
}
