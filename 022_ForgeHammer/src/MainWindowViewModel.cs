/*
 * Holds the Hammer desktop client's bindable state: generated observable properties, collections
 * and derived flags for a WPF window, plus the commands that act on them. The constructor loads
 * this device's client id and last Anvil address from the device trust store and starts a
 * one-second dispatcher timer. InitializeAsync runs the update check and the Codex usage refresh
 * together, then reconnects to every stored Anvil address, collecting failures. Importing an
 * invitation reads a file, redeems it with the Anvil, stores the returned credentials, and only
 * then connects. The update check reads a JSON release manifest, compares its version with this
 * assembly's, and records an installer address that DownloadHammerUpdate opens.
 */
using System.Collections.ObjectModel;
using System.Net.Http.Json;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Forge.AI.Codex;
using Forge.NodeRegistry.Abstractions;
using Forge.Operations.Abstractions;

namespace Forge.Hammer;

public sealed partial class MainWindowViewModel : ObservableObject, IDisposable, ICodexExecutionToolHost
{
    // One chat turn may need several supervised inspections/verifications.
    // Keep the budget high enough for normal work but finite for every command.
    private const int MaximumExecutionCyclesPerGo = 8;
    private const int MaximumExecutionRequestsPerGo = 16;
    /// <summary>
    /// Read or created once in the constructor through the trust store, so it stays the same for
    /// this device across runs.
    /// </summary>
    private readonly Guid _clientId;
    /// <summary>
    /// Created in the constructor with a one-second interval and started there, so it ticks for the
    /// whole life of the view model.
    /// </summary>
    private readonly DispatcherTimer _sessionTimer;
    private int _secondsSinceRenewal;
    private int _checkoutRenewalInProgress;
    private int _suppressSelectedConnectionRefresh;
    private ActiveEngineerSession? _observedActiveSession;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private HammerConnection? _selectedConnection;

    [ObservableProperty]
    private EngineerFloorItem? _selectedEngineer;

    [ObservableProperty]
    private EngineeringProject? _selectedCheckoutProject;

    [ObservableProperty]
    private bool _checkoutBillable;

    [ObservableProperty]
    private ActiveEngineerSession? _selectedActiveSession;

    [ObservableProperty]
    private EngineerMission? _selectedMission;

    [ObservableProperty]
    private SparkRegistration? _selectedSpark;

    [ObservableProperty]
    private DailyBriefing? _briefing;

    [ObservableProperty]
    private OperationalMemorySnapshot? _operationalMemory;

    [ObservableProperty]
    private EngineerWorkingSession? _engineerWorkingSession;

    [ObservableProperty]
    private Forge.OrganizationRegistry.Abstractions.OrganizationConfiguration? _organizationConfiguration;

    [ObservableProperty]
    private string? _availableUpdateUrl;

    [ObservableProperty]
    private bool _isUpdateAvailable;

    [ObservableProperty]
    private EngineeringAttachmentClassification _attachmentClassification;

    /// <summary>
    /// 20 * 1024 * 1024 = 20,971,520 bytes, or 20 MiB.
    /// </summary>
    private const int AnvilAttachmentStoreMaximumBytes = 20 * 1024 * 1024;

    /// <summary>
    /// Source of the client id, the stored Anvil addresses, and the device and operator credentials
    /// saved per Anvil address.
    /// </summary>
    private readonly HammerDeviceTrustStore _deviceTrustStore = new();
    /// <summary>
    /// A machine named WS01 yields "WS01 Hammer"; this name is sent when redeeming a user
    /// invitation.
    /// </summary>
    private readonly string _clientName = Environment.MachineName + " Hammer";
    /// <summary>
    /// Keyed by connection and session together, so equal session ids under two different Anvil
    /// connections get separate entries.
    /// </summary>
    private readonly Dictionary<(Guid ConnectionId, Guid SessionId), CodexToolTurn> _codexToolTurns = new();

    [ObservableProperty]
    private string _anvilUrl = string.Empty;

    [ObservableProperty]
    private string _emailAddress = string.Empty;

    [ObservableProperty]
    private string _pairingCode = string.Empty;

    [ObservableProperty]
    private string _userInvitation = string.Empty;

    [ObservableProperty]
    private string _operatorDisplayName = Environment.UserName;

    [ObservableProperty]
    private bool _isConnectionFormVisible = true;

    [ObservableProperty]
    private string _statusMessage = "Connect to the Anvil that owns the engineers you want to direct.";

    [ObservableProperty]
    private string _missionTitle = string.Empty;

    [ObservableProperty]
    private string _missionObjective = string.Empty;

    [ObservableProperty]
    private string _acceptanceCriteria = string.Empty;

    [ObservableProperty]
    private string _directive = string.Empty;

    [ObservableProperty]
    private string _engineerResponse = "Check out a Product Engineer, assign a mission, and direct real work.";

    [ObservableProperty]
    private string _executionFileName = "dotnet";

    [ObservableProperty]
    private string _executionArguments = "--version";

    [ObservableProperty]
    private string _executionWorkingDirectory = "E:\\Forge";

    [ObservableProperty]
    private string _executionOutput = "Select an approved, online Spark to execute engineering work.";

    [ObservableProperty]
    private string _reviewFeedback = string.Empty;

    [ObservableProperty]
    private WorkingSessionState _workingState = WorkingSessionState.Active;

    [ObservableProperty]
    private string _engineerUpdate = string.Empty;

    [ObservableProperty]
    private string _decisionTitle = string.Empty;

    [ObservableProperty]
    private string _decisionDetails = string.Empty;

    [ObservableProperty]
    private string _liveWorkState = "IDLE";

    [ObservableProperty]
    private string _liveWorkSummary = "No work has started in this checkout.";

    [ObservableProperty]
    private string _updateStatus = "Checking for Hammer updates...";

    [ObservableProperty]
    private bool _preserveAttachmentsAsProjectArtifacts = true;

    [ObservableProperty]
    private string _reasoningEngine = "Codex (Local)";

    [ObservableProperty]
    private string _codexUsageRemainingDisplay = "CHECKING";

    [ObservableProperty]
    private string _codexUsageWindowDisplay = "Signed-in Codex account";

    [ObservableProperty]
    private string _codexUsageResetsDisplay = "Usage not loaded";

    [ObservableProperty]
    private string _codexUsageDetail = "Refresh usage for the signed-in Codex account.";

    public ObservableCollection<HammerConnection> Connections { get; } = [];
    public ObservableCollection<EngineerFloorItem> Engineers { get; } = [];
    public ObservableCollection<EngineeringProject> Projects { get; } = [];
    public ObservableCollection<ActiveEngineerSession> ActiveSessions { get; } = [];
    public ObservableCollection<EngineerMission> Missions { get; } = [];
    public ObservableCollection<SparkRegistration> Sparks { get; } = [];
    public ObservableCollection<BillingRecord> BillingRecords { get; } = [];
    public ObservableCollection<EngineerTimelineEntry> Timeline { get; } = [];
    public ObservableCollection<EngineeringJournalEntry> JournalEntries { get; } = [];
    public ObservableCollection<VerifiedIntelligenceFact> VerifiedFacts { get; } = [];
    public ObservableCollection<ReasoningSessionTelemetry> ReasoningSessions { get; } = [];
    /// <summary>
    /// Enum.GetValues returns one entry per named member, so two names sharing a value would appear
    /// twice; Distinct keeps one per value.
    /// </summary>
    public IReadOnlyList<WorkingSessionState> WorkingStates { get; } = Enum.GetValues<WorkingSessionState>().Distinct().ToArray();
    public IReadOnlyList<EngineeringAttachmentClassification> AttachmentClassifications { get; } =
        Enum.GetValues<EngineeringAttachmentClassification>();
    /// <summary>
    /// These strings must match the ordinal comparison in IsCodexLocal, and the first one is also
    /// the default for ReasoningEngine.
    /// </summary>
    public IReadOnlyList<string> ReasoningEngines { get; } = ["Codex (Local)", "Anvil Provider"];

    public MainWindowViewModel()
    {
        _clientId = _deviceTrustStore.ReadOrCreateClientId();
        AnvilUrl = _deviceTrustStore.ReadLastAnvilUrl() ?? string.Empty;
        _sessionTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // A DispatcherTimer ticks on the dispatcher that created it, so the handler can update
        // bound properties directly.
        _sessionTimer.Tick += async (_, _) => await SessionTimerTickAsync();
        _sessionTimer.Start();
    }

    public async Task InitializeAsync()
    {
        // Both run concurrently; the update check catches its own errors and reports them through
        // UpdateStatus.
        await Task.WhenAll(CheckForUpdatesAsync(), RefreshCodexUsageAsync());
        var addresses = _deviceTrustStore.ReadAnvilUrls();
        // With no stored addresses this returns before setting IsBusy, so the connection form
        // stays as it is.
        if (addresses.Count == 0) return;

        IsBusy = true;
        var failures = new List<string>();
        try
        {
            foreach (var address in addresses)
            {
                // Each address gets its own try, so one unreachable Anvil does not stop the
                // others; its message is kept as "address: error".
                try { await ConnectTrustedCoreAsync(address); }
                catch (Exception ex) { failures.Add(address + ": " + ex.Message); }
            }

            // One restored connection reads "connection", three read "connections"; if none were
            // restored, only the first failure is shown.
            if (Connections.Count > 0)
            {
                IsConnectionFormVisible = false;
                StatusMessage = failures.Count == 0
                    ? $"Restored {Connections.Count} trusted Anvil connection{(Connections.Count == 1 ? string.Empty : "s")}."
                    : $"Restored {Connections.Count} Anvil connection(s). {failures.Count} could not be reached.";
            }
            else if (failures.Count > 0) StatusMessage = failures[0];
        }
        finally
        {
            // Runs even if a step above throws, so the busy flag cannot stay set.
            IsBusy = false;
            NotifyState();
        }
    }

    [RelayCommand]
    private async Task CheckForUpdatesAsync()
    {
        try
        {
            using HttpClient client = new();
            // Eight-second limit; the manifest address can be overridden by the
            // FORGE_HAMMER_UPDATE_MANIFEST_URL environment variable.
            client.Timeout = TimeSpan.FromSeconds(8);
            var manifest = await client.GetFromJsonAsync<ForgeHammerReleaseManifest>(
                Environment.GetEnvironmentVariable("FORGE_HAMMER_UPDATE_MANIFEST_URL") ?? "https://updates.example/downloads/forge/hammer-latest.json");
            // Any of these conditions throws into the catch below, which also handles network and
            // JSON errors, so every failure ends with no update offered.
            if (manifest is null
                || !Version.TryParse(manifest.Version, out var available)
                || string.IsNullOrWhiteSpace(manifest.HammerInstallerUrl)
                || !TryGetWebAddress(manifest.HammerInstallerUrl, out _))
            {
                throw new InvalidDataException("The Forge release manifest is invalid.");
            }
            var current = typeof(MainWindowViewModel).Assembly.GetName().Version ?? new Version(0, 0);
            IsUpdateAvailable = available > current;
            AvailableUpdateUrl = IsUpdateAvailable ? manifest.HammerInstallerUrl : null;
            UpdateStatus = IsUpdateAvailable
                ? $"HAMMER {available} UPDATE AVAILABLE"
                : "HAMMER " + current.ToString(3) + " IS CURRENT";
        }
        catch
        {
            IsUpdateAvailable = false;
            AvailableUpdateUrl = null;
            // Falls back to ApplicationVersion, which itself reports "unknown" when the assembly
            // has no version.
            UpdateStatus = "HAMMER " + ApplicationVersion + " — UPDATE CHECK UNAVAILABLE";
        }
    }

    [RelayCommand]
    private void DownloadHammerUpdate()
    {
        if (string.IsNullOrWhiteSpace(AvailableUpdateUrl)) return;
        // The address is checked again here, so the shell only ever receives an absolute http or
        // https address.
        if (!TryGetWebAddress(AvailableUpdateUrl, out var updateUri)) return;
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(updateUri.AbsoluteUri) { UseShellExecute = true });
    }

    /// <summary>
    /// Accepts only absolute http or https addresses; on false the out value is null despite the
    /// non-nullable type.
    /// </summary>
    private static bool TryGetWebAddress(string? value, out Uri uri)
    {
        if (Uri.TryCreate(value, UriKind.Absolute, out var parsed)
            && (parsed.Scheme == Uri.UriSchemeHttps || parsed.Scheme == Uri.UriSchemeHttp))
        {
            uri = parsed;
            return true;
        }
        uri = null!;
        return false;
    }

    [RelayCommand]
    private async Task ImportUserInvitationAsync()
    {
        // Ignored while another operation holds the busy flag.
        if (IsBusy) return;
        var activated = false;
        try
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Import Forge Hammer User Invitation",
                Filter = "Forge invitation (*.forge-invite)|*.forge-invite|All files (*.*)|*.*"
            };
            // Cancelling returns before IsBusy is set; the finally block still runs and calls
            // NotifyState.
            if (dialog.ShowDialog() != true) return;
            IsBusy = true; NotifyState();
            UserInvitation = await File.ReadAllTextAsync(dialog.FileName);
            await ActivateUserInvitationAsync();
            activated = true;
        }
        catch (Exception ex)
        {
            StatusMessage = "The user invitation could not be activated. " + ex.Message;
            MessageBox.Show(StatusMessage, "Forge Hammer invitation", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { IsBusy = false; NotifyState(); }
        // Connects only after a successful activation, and only once the finally block has cleared
        // the busy flag.
        if (activated) await ConnectTrustedAsync();
    }

    private async Task ActivateUserInvitationAsync()
    {
        var invitation = ParseUserInvitation(UserInvitation);
        // Set before the expiry check, so even an expired invitation fills in the Anvil address
        // field.
        AnvilUrl = invitation.AnvilUrl;
        if (invitation.ExpiresAt <= DateTimeOffset.UtcNow)
        {
            throw new InvalidOperationException("This Hammer user invitation has expired. Ask the Anvil administrator to send a new invitation.");
        }
        // Trailing slashes are trimmed and exactly one is appended, so credential lookups use the
        // same key however the invitation wrote the address.
        var baseAddress = invitation.AnvilUrl.Trim().TrimEnd('/') + "/";
        if (!Uri.TryCreate(baseAddress, UriKind.Absolute, out var uri))
        {
            throw new InvalidOperationException("The invitation contains an invalid Anvil address.");
        }
        // The existing device credential for this address, if any, is sent along with the pinned
        // certificate hash and a fresh request id.
        var credential = _deviceTrustStore.Read(uri);
        using AnvilClient client = new();
        var (_, replacement, operatorCredential) = await client.RedeemUserInvitationAsync(
            invitation.AnvilUrl, invitation.CertificateSha256, credential, invitation.InvitationCode,
            Guid.NewGuid(), _clientName);
        // A replacement device credential is saved only when the Anvil returns one; the operator
        // credential is saved every time.
        if (replacement is not null) _deviceTrustStore.Save(uri, replacement);
        _deviceTrustStore.SaveOperator(uri, operatorCredential);
        OperatorDisplayName = operatorCredential.DisplayName;
        // Cleared only after redemption succeeds, so a failed attempt leaves the imported text in
        // place.
        UserInvitation = string.Empty;
        StatusMessage = operatorCredential.DisplayName + " is authorized on this trusted Hammer.";
    }

    public string ApplicationVersion =>
        typeof(MainWindowViewModel).Assembly.GetName().Version?.ToString(3) ?? "unknown";

    public bool IsCodexLocal =>
        string.Equals(ReasoningEngine, "Codex (Local)", StringComparison.Ordinal);

    public bool HasConnections => Connections.Count > 0;

    /// <summary>
    /// Needs the selected connection's session to be an administrator and the connection form to be
    /// hidden; with no selection it is false.
    /// </summary>
    public bool CanOpenAnvilAdministration =>
        SelectedConnection?.Session.IsAdministrator == true
        && !IsConnectionFormVisible;

    public bool HasSelectedProject => SelectedCheckoutProject is not null;

    /// <summary>
    /// False while the connection form is showing, even if connections exist.
    /// </summary>
    public bool IsWorkbenchVisible => HasConnections && !IsConnectionFormVisible;

    public string OrganizationName => SelectedConnection?.Organization.Name ?? "Select an Anvil";

    /// <summary>
    /// Requires both a connection and an engineer to be selected, and no operation in progress.
    /// </summary>
    public bool CanVerifyWorkspace => SelectedConnection is not null && SelectedEngineer is not null && !IsBusy;
}
