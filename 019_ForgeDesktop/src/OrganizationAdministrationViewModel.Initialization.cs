using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.Net.Http.Json;
using System.Text;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Forge.EngineerRegistry.Abstractions;
using Forge.NodeRegistry.Abstractions;
using Forge.Operations.Abstractions;
using Forge.Registries.Sqlite;
using static Forge.Desktop.AnvilDeviceEnrollment;

namespace Forge.Desktop;

public sealed partial class OrganizationAdministrationViewModel : ObservableObject
{
    private readonly IOrganizationAdministrationService _administrationService;
    private readonly IDesktopFileDialogService _fileDialogService;
    private readonly IEngineerRegistry _engineerRegistry;
    private readonly ISentinelConfigurationStore _sentinelStore;
    private readonly ISparkRegistry _sparkRegistry;
    private readonly IPlatformOperationsStore _operationsStore;
    private readonly IProjectWorkbookStore _projectWorkbookStore;
    private readonly HammerTrustStore _hammerTrustStore;
    private readonly AnvilUserAccessStore _userAccessStore;
    private readonly AnvilInvitationEmailService _invitationEmailService;
    private readonly IAnvilBackupService _backupService;
    private readonly IOnboardingDialogService _onboardingDialogService;
    private readonly AnvilLicenseAdministrationService _licenseService;
    private readonly ForgeRuntimePaths _paths;
    private readonly AnvilAdministrationContext _administrationContext;

    public OrganizationAdministrationViewModel(
        IOrganizationAdministrationService administrationService,
        IDesktopFileDialogService fileDialogService,
        IEngineerRegistry engineerRegistry,
        ISentinelConfigurationStore sentinelStore,
        ISparkRegistry sparkRegistry,
        IPlatformOperationsStore operationsStore,
        IProjectWorkbookStore projectWorkbookStore,
        HammerTrustStore hammerTrustStore,
        AnvilUserAccessStore userAccessStore,
        AnvilInvitationEmailService invitationEmailService,
        IAnvilBackupService backupService,
        IOnboardingDialogService onboardingDialogService,
        AnvilLicenseAdministrationService licenseService,
        ForgeRuntimePaths paths,
        AnvilAdministrationContext administrationContext)
    {
        _administrationService = administrationService;
        _fileDialogService = fileDialogService;
        _engineerRegistry = engineerRegistry;
        _sentinelStore = sentinelStore;
        _sparkRegistry = sparkRegistry;
        _operationsStore = operationsStore;
        _projectWorkbookStore = projectWorkbookStore;
        _hammerTrustStore = hammerTrustStore;
        _userAccessStore = userAccessStore;
        _invitationEmailService = invitationEmailService;
        _backupService = backupService;
        _onboardingDialogService = onboardingDialogService;
        _licenseService = licenseService;
        _paths = paths;
        _administrationContext = administrationContext;
        _organizationName = string.Empty;
        _shortName = string.Empty;
        _accent = "#00A3E0";
        _providerProfile = "OpenAI";
        _model = "gpt-5.6";
        _apiKey = string.Empty;
        _credentialStatus = "NOT CONFIGURED";
        _relayConfiguration = "Local only - Relay not configured";
        _maximumWorkingMemoryTokens = 6000;
        _recentFacts = 12;
        _recentHistoryItems = 8;
        _recentEngineeringEvents = 12;
        _recentDecisions = 6;
        _defaultRulesOfEngagementTemplate = string.Empty;
        _projectMemoryPolicy = string.Empty;
        _providerCurrency = "USD"; _providerRechargeThreshold = 10m;
        _providerRechargeTarget = 50m; _providerMonthlyRechargeCap = 50m;
        _providerBillingPortalUrl = "https://platform.openai.com/settings/organization/billing/overview";
        _providerFundingUpdatedDisplay = "Not updated";
        _engineerDisplayName = string.Empty;
        _engineerRole = string.Empty;
        _engineerProduct = string.Empty;
        _engineerTheme = "#00A3E0";
        _engineerUseOrganizationProvider = true;
        _engineerProviderProfile = "OpenAI";
        _engineerProviderModel = "gpt-5.6";
        _engineerProviderApiKey = string.Empty;
        _engineerProviderCredentialStatus = "USES ORGANIZATION DEFAULT";
        _statusMessage = "Select an organization to administer.";
        _sparkName = string.Empty;
        _sparkEnrollmentCode = "Generate a secure enrollment token to enroll a Spark.";
        _hammerPairingCode = "Generate a secure pairing token for Hammer.";
        _customerName = string.Empty;
        _customerBillingEmail = string.Empty;
        _projectName = string.Empty;
        _projectDescription = string.Empty;
        _projectCurrency = "USD";
        _projectDevelopmentUrl = string.Empty;
        _projectProductionUrl = string.Empty;
        _backupSchedule = "02:00"; _backupRetentionDays = 30;
        _sharePointBackupPath = string.Empty; _googleDriveBackupPath = string.Empty;
        _backupHealthStatus = "Sytato is checking backup protection..."; _lastBackupStatus = "No validated backup has been found yet.";
        _licenseStatus = "CHECKING"; _licenseMessage = "Sytato is checking this Anvil instance license."; _licenseInstanceId = string.Empty; _licenseCouponCode = string.Empty; _licenseRecoveryCode = string.Empty; _licenseOperationAllowed = !administrationContext.IsAdministration;
        _anvilUserName = string.Empty; _anvilUserEmail = string.Empty; _anvilUserRole = "EngineeringDirector"; _anvilUserEnabled = true; _anvilUserRateCurrency = "USD";
        _smtpHost = string.Empty; _smtpPort = 587; _smtpUseTls = true; _smtpUsername = string.Empty; _smtpPassword = string.Empty; _smtpFromName = "TelraZo"; _smtpFromAddress = string.Empty;
        _updateStatus = "Checking for Forge Platform updates...";
        _sentinelAlertRecipients = string.Empty;
        Organizations = []; Engineers = []; Sparks = []; TrustedHammers = [];
        Customers = []; Projects = []; BillingRecords = []; Backups = []; AnvilUsers = []; UserEngineerAccess = []; SentinelPolicies = [];
        SentinelModes = Enum.GetValues<SentinelOperatingMode>().Distinct().ToArray();
        AnvilUserRoles = ["Administrator", "EngineeringDirector"];
        BillingModels = Enum.GetValues<ProjectBillingModel>().Distinct().ToArray(); ProviderProfiles = ["OpenAI", "Anthropic"];
        HammerAnvilAddress = DefaultHammerAnvilAddress(); HammerDirectorEmail = ReadDirectorEmail();
        ProductVersion = typeof(OrganizationAdministrationViewModel).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        // Each support and legal value can be overridden by environment variable, read once at
        // construction.
        SupportEmail = Environment.GetEnvironmentVariable("FORGE_SUPPORT_EMAIL") ?? "support@vendor.example";
        BillingEmail = Environment.GetEnvironmentVariable("FORGE_BILLING_EMAIL") ?? "billing@vendor.example";
        AboutUrl = Environment.GetEnvironmentVariable("FORGE_ABOUT_URL") ?? "https://vendor.example/about.html";
        LicenseAgreementUrl = Environment.GetEnvironmentVariable("FORGE_LICENSE_AGREEMENT_URL") ?? "https://vendor.example/license.html";
        TermsOfServiceUrl = Environment.GetEnvironmentVariable("FORGE_TERMS_URL") ?? "https://vendor.example/terms.html";
    }

    [RelayCommand]
    private async Task RefreshEngineerListAsync() { if (SelectedOrganization is not null) await ReloadEngineersAsync(SelectedOrganization.Organization.Id); }

    [RelayCommand]
    private async Task ArchiveEngineerAsync() => await SetEngineerArchivedAsync(true);

    [RelayCommand]
    private async Task RestoreEngineerAsync() => await SetEngineerArchivedAsync(false);

    private async Task SetEngineerArchivedAsync(bool archived)
    {
        // Archiving works only when the registry also implements the archive store; otherwise the
        // command does nothing without any message.
        if (SelectedEngineer is not { } selected || _engineerRegistry is not IEngineerArchiveStore archiveStore || !EnsureLicensedForOperation()) return;

        if (MessageBox.Show($"{(archived ? "Archive" : "Restore")} {selected.DisplayName}? All knowledge and history will be preserved. Checked-out engineers must be checked in first.",
            "Product Engineer", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

        try
        {
            // The engineer's Version is passed along, so a change made elsewhere since the list
            // loaded can make this call fail and land in the catch.
            await archiveStore.SetArchivedAsync(selected.EngineerId, archived, selected.Version, WindowsIdentity.GetCurrent().Name);
            await ReloadEngineersAsync(selected.OrganizationId);
            StatusMessage = $"{selected.DisplayName} {(archived ? "archived" : "restored")}. Permanent knowledge and history preserved.";
        }
        catch (Exception exception) { StatusMessage = $"Engineer state not changed: {exception.Message}"; }
    }

    public ObservableCollection<OrganizationAdministrationRecord> Organizations { get; }
    public ObservableCollection<EngineerProfile> Engineers { get; }
    public ObservableCollection<SparkRegistration> Sparks { get; }
    public ObservableCollection<TrustedHammer> TrustedHammers { get; }
    public ObservableCollection<CustomerAccount> Customers { get; }
    public ObservableCollection<EngineeringProject> Projects { get; }
    public ObservableCollection<BillingLedgerItem> BillingRecords { get; }
    public ObservableCollection<AnvilBackupArchive> Backups { get; }
    public ObservableCollection<AnvilUserAccount> AnvilUsers { get; }
    public ObservableCollection<EngineerAccessSelection> UserEngineerAccess { get; }
    public ObservableCollection<SentinelMonitoringPolicy> SentinelPolicies { get; }
    public IReadOnlyList<SentinelOperatingMode> SentinelModes { get; }
    public IReadOnlyList<string> AnvilUserRoles { get; }
    public IReadOnlyList<ProjectBillingModel> BillingModels { get; }
    public IReadOnlyList<string> ProviderProfiles { get; }
    public string HammerAnvilAddress { get; set; }
    public string HammerDirectorEmail { get; set; }
    public string ProductVersion { get; }
    public string SupportEmail { get; }
    public string BillingEmail { get; }
    public string AboutUrl { get; }
    public string LicenseAgreementUrl { get; }
    public string TermsOfServiceUrl { get; }

    /// <summary>
    /// Steps run in order; the organization must be selected before the per-organization refreshes,
    /// which return early without one.
    /// </summary>
    public async Task InitializeAsync()
    {
        await ReloadOrganizationsAsync();
        SelectedOrganization = Organizations.FirstOrDefault();
        await RefreshSparksAsync();
        await RefreshTrustedHammersAsync();
        await RefreshBusinessRecordsAsync();
        await RefreshBackupsAsync();
        await RefreshLicenseAsync();
        // SMTP settings load with no organization id, unlike invitations and tests, which pass
        // one.
        LoadSmtpConfiguration();
        await RefreshAnvilUsersAsync();
        await RefreshSentinelAsync();
        await CheckForUpdatesAsync();
    }

    private async Task RefreshSentinelAsync()
    {
        if (SelectedOrganization is null) return;
        await _sentinelStore.InitializeAsync();
        // The stored value is assigned before the null check, so a missing configuration clears
        // any earlier one and leaves SaveSentinel refusing.
        SentinelConfiguration = await _sentinelStore.GetAsync(SelectedOrganization.Organization.Id);
        SentinelPolicies.Clear();
        if (SentinelConfiguration is null) return;
        SentinelMode = SentinelConfiguration.Mode;
        SentinelAlertRecipients = string.Join(Environment.NewLine, SentinelConfiguration.AlertRecipients);
        foreach (var policy in SentinelConfiguration.Policies) SentinelPolicies.Add(policy);
    }

    [RelayCommand]
    private async Task SaveSentinelAsync()
    {
        if (!EnsureLicensedForOperation()) return;
        // The configuration is created by the service, not here, so there is nothing to save until
        // a refresh has loaded it.
        if (SentinelConfiguration is null) { StatusMessage = "Sentinel is initialized by the TelraZo service. Restart the service, then refresh Administration."; return; }
        // Recipients are one per line; blank lines and surrounding spaces are dropped and
        // case-insensitive duplicates collapse, so "A@x" and "a@x" keep only the first.
        var recipients = SentinelAlertRecipients.Split(['\r','\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // Repair always requires explicit direction on save, whatever the stored value was.
        SentinelConfiguration = SentinelConfiguration with { Mode = SentinelMode, AlertRecipients = recipients,
            RepairRequiresExplicitDirection = true, UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = "Anvil Administration" };
        await _sentinelStore.SaveAsync(SentinelConfiguration);
        var engineer = await _engineerRegistry.GetEngineerAsync(SentinelConfiguration.EngineerId);
        if (engineer is not null)
        {
            // Any mode other than Learning or Active, Disabled included, maps the engineer to
            // Available.
            var state = SentinelMode switch
            {
                SentinelOperatingMode.Learning => EngineerOperationalState.Learning,
                SentinelOperatingMode.Active => EngineerOperationalState.Active,
                _ => EngineerOperationalState.Available
            };
            // The Sentinel engineer is forced to built-in on every save.
            await _engineerRegistry.UpsertEngineerAsync(engineer with { OperationalState = state, IsBuiltIn = true });
        }
        StatusMessage = SentinelMode == SentinelOperatingMode.Disabled
            ? "Sentinel is disabled. No probes, reasoning, alerts, or AI cost will occur; permanent knowledge is preserved."
            : $"Sentinel is {SentinelMode.ToString().ToLowerInvariant()}.";
    }

    [RelayCommand]
    private async Task CheckForUpdatesAsync()
    {
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            var manifest = await client.GetFromJsonAsync<ForgeReleaseManifest>(
                Environment.GetEnvironmentVariable("FORGE_UPDATE_MANIFEST_URL") ?? "https://vendor.example/downloads/forge/latest.json");
            // A null manifest or unparsable version is thrown into the catch below so every
            // failure reports the same status.
            if (manifest is null || !Version.TryParse(manifest.Version, out var latest)) throw new InvalidDataException("The published release manifest is invalid.");
            var current = typeof(OrganizationAdministrationViewModel).Assembly.GetName().Version ?? new Version(0, 0);
            // The installer address is checked only when the release is newer; an older or equal
            // release never exposes a download link.
            if (latest > current)
            {
                if (!IsWebAddress(manifest.AnvilInstallerUrl)) throw new InvalidDataException("The published release manifest is invalid.");
                AvailableUpdateUrl = manifest.AnvilInstallerUrl;
                UpdateStatus = $"Forge Platform {latest} is available. Select DOWNLOAD VERIFIED UPDATE.";
            }
            else { AvailableUpdateUrl = null; UpdateStatus = $"Forge Platform {current.ToString(3)} is current."; }
        }
        catch
        {
            AvailableUpdateUrl = null;
            UpdateStatus = $"Forge Platform {ProductVersion}. Update service is temporarily unavailable; no installed data was changed.";
        }
    }

    [RelayCommand]
    private void DownloadAvailableUpdate()
    {
        // The address is checked again at launch because the property can be set from elsewhere,
        // and shell execute would run any target.
        if (string.IsNullOrWhiteSpace(AvailableUpdateUrl) || !IsWebAddress(AvailableUpdateUrl)) return;
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(AvailableUpdateUrl) { UseShellExecute = true });
    }

    /// <summary>
    /// Only absolute http and https addresses pass; file, mailto and relative paths are rejected.
    /// </summary>
    private static bool IsWebAddress(string? value) =>
        Uri.TryCreate(value, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);

    private async Task LoadSelectedAnvilUserAsync(AnvilUserAccount? value)
    {
        if (value is null) return;
        AnvilUserName = value.DisplayName; AnvilUserEmail = value.Email; AnvilUserRole = value.Role; AnvilUserEnabled = value.Enabled;
        AnvilUserHumanCostRate = value.HumanCostRate; AnvilUserRateCurrency = value.RateCurrency; AnvilUserRateEffectiveAt = value.RateEffectiveAt;
        var grants = await _userAccessStore.GetEngineerGrantsAsync(value.UserId);
        // Grants are applied to the current access list, so that list must already be filled for
        // the selected organization; engineers missing from it are never shown.
        foreach (var item in UserEngineerAccess) item.IsGranted = grants.Contains(item.Engineer.EngineerId);
    }

    private void LoadSmtpConfiguration()
    {
        var configuration = _invitationEmailService.Load();
        SmtpHost = configuration.Host; SmtpPort = configuration.Port; SmtpUseTls = configuration.UseTls;
        SmtpUsername = configuration.Username; SmtpFromName = configuration.FromName; SmtpFromAddress = configuration.FromAddress;
        SmtpHasPassword = configuration.HasPassword;
    }

    [RelayCommand]
    private void NewAnvilUser()
    {
        SelectedAnvilUser = null; AnvilUserName = AnvilUserEmail = string.Empty; AnvilUserRole = "EngineeringDirector";
        AnvilUserEnabled = true; AnvilUserHumanCostRate = 0m; AnvilUserRateCurrency = "USD"; AnvilUserRateEffectiveAt = DateTimeOffset.UtcNow;
        foreach (var access in UserEngineerAccess) access.IsGranted = false;
    }

#if false // A second SaveAnvilUserAsync, built on members that exist nowhere; OrganizationAdministrationViewModel.SaveCommands.cs holds the one that is built.
    [RelayCommand]
    private async Task SaveAnvilUserAsync()
    {
        if (SelectedOrganization is null) return;
        // A new user starts with an empty id; the store's returned record supplies the real id
        // used for grants and reselection.
        var existing = SelectedAnvilUser ?? new() { UserId = Guid.Empty, OrganizationId = SelectedOrganization.Organization.Id, Source = "Local" };
        var user = existing with
        {
            OrganizationId = SelectedOrganization.Organization.Id,
            DisplayName = AnvilUserName.Trim(), Email = AnvilUserEmail.Trim(), Role = AnvilUserRole, Enabled = AnvilUserEnabled,
            HumanCostRate = AnvilUserHumanCostRate, RateCurrency = AnvilUserRateCurrency.Trim(), RateEffectiveAt = AnvilUserRateEffectiveAt ?? DateTimeOffset.UtcNow
        };
        var saved = await _userAccessStore.UpsertUserAsync(user);
        // Grants are replaced wholesale from the checked boxes, so any engineer left unchecked
        // loses access.
        await _userAccessStore.ReplaceEngineerGrantsAsync(saved.UserId, UserEngineerAccess.Where(item => item.IsGranted).Select(item => item.Engineer.EngineerId), "TelraZo Administration");
        await RefreshAnvilUsersAsync(saved.UserId);
        StatusMessage = $"Anvil user {saved.DisplayName} was saved with {UserEngineerAccess.Count(item => item.IsGranted)} engineering permissions.";
    }
#endif

    [RelayCommand]
    private async Task SaveSmtpAsync()
    {
        try { await SaveSmtpCoreAsync(); StatusMessage = "SMTP invitation delivery settings saved. The password is encrypted in Anvil's certificate vault."; }
        catch (Exception exception) { ShowInvitationError("SMTP settings could not be saved", exception); }
    }

    [RelayCommand]
    private async Task TestSmtpAsync()
    {
        // The test mail goes to the director address and nothing runs without one.
        if (SelectedOrganization is null || string.IsNullOrWhiteSpace(HammerDirectorEmail)) return;
        try
        {
            await SaveSmtpCoreAsync();
            await _invitationEmailService.SendTestAsync(SelectedOrganization.Organization.Id, CurrentSmtpConfiguration(), HammerDirectorEmail);
            StatusMessage = $"SMTP test sent to {HammerDirectorEmail}.";
        }
        catch (Exception exception) { ShowInvitationError("SMTP test failed", exception); }
    }

    [RelayCommand]
    private async Task SaveUserInvitationAsync()
    {
        try { await CreateUserInvitationAsync(sendEmail: false); }
        catch (Exception exception) { ShowInvitationError("The invitation file could not be created", exception); }
    }

    [RelayCommand]
    private async Task SendUserInvitationAsync()
    {
        try { await CreateUserInvitationAsync(sendEmail: true); }
        catch (Exception exception) { ShowInvitationError("The invitation email was not sent", exception); }
    }

    private async Task CreateUserInvitationAsync(bool sendEmail)
    {
        // The user must already exist, since the invitation is bound to their stored id.
        if (SelectedOrganization is null || SelectedAnvilUser is null) { StatusMessage = "Save and select an Anvil user first."; return; }
        if (!EnsureLicensedForOperation()) return;
        // 32 random bytes encoded as unpadded URL-safe Base64 give a 43-character code that can
        // sit in a file name, email body or URL without escaping.
        var rawCode = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // Expiry is fixed at 24 hours from issue; the status messages below repeat that figure and
        // must change with it.
        var issuedAt = DateTimeOffset.UtcNow; var expiresAt = issuedAt.AddHours(24);
        // The invitation is stored before the token is delivered, so a failed email or a cancelled
        // save dialog still leaves a stored invitation that nobody holds.
        await _userAccessStore.CreateInvitationAsync(new AnvilUserInvitation(Guid.NewGuid(), SelectedOrganization.Organization.Id,
            SelectedAnvilUser.UserId, HashExact(rawCode), issuedAt, expiresAt, null));
        // The invitation token carries the raw code, while the store only ever receives its hash,
        // so the file or email is the sole copy of a usable code.
        var token = new HammerUserInvitationToken(1, HammerAnvilAddress, SelectedOrganization.Organization.Id, rawCode, ReadAnvilCertificateSha256(), expiresAt);
        // The "forge-user:" prefix tags the payload type; the JSON body is Base64 encoded URL-safe
        // and unpadded, the same way as the raw code.
        var payload = "forge-user:" + Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(token)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        if (sendEmail)
        {
            // Saving SMTP first means the send uses exactly what is on screen, and a missing host
            // or From address throws here before any mail is attempted.
            await SaveSmtpCoreAsync();
            await _invitationEmailService.SendInvitationAsync(SelectedOrganization.Organization.Id, CurrentSmtpConfiguration(),
                SelectedAnvilUser.DisplayName, SelectedAnvilUser.Email, SelectedOrganization.Organization.Name, payload, expiresAt);
            StatusMessage = $"A single-use Hammer invitation was emailed to {SelectedAnvilUser.DisplayName}. It expires in 24 hours.";
        }
        else
        {
            var dialog = new Microsoft.Win32.SaveFileDialog { Title = "Save Forge Hammer User Invitation", FileName = $"{SelectedAnvilUser.DisplayName.Replace(' ', '-')}.forge-invite",
                Filter = "Forge invitation (*.forge-invite)|*.forge-invite" };
            // Cancelling the dialog leaves the status unchanged even though an invitation was
            // already stored.
            if (dialog.ShowDialog() == true)
            {
                await File.WriteAllTextAsync(dialog.FileName, payload);
                StatusMessage = $"Invitation saved for {SelectedAnvilUser.DisplayName}. It is single-use and expires in 24 hours.";
            }
        }
    }

    /// <summary>
    /// The port is clamped into 1..65535, so a typed 0 becomes 1 and 70000 becomes 65535 rather
    /// than failing. A password counts as present if one is already stored or a new one was typed.
    /// </summary>
    private AnvilSmtpConfiguration CurrentSmtpConfiguration() => new(SmtpHost.Trim(), Math.Clamp(SmtpPort, 1, 65535), SmtpUseTls,
        SmtpUsername.Trim(), SmtpFromName.Trim(), SmtpFromAddress.Trim(), SmtpHasPassword || !string.IsNullOrWhiteSpace(SmtpPassword));

    private async Task SaveSmtpCoreAsync()
    {
        if (SelectedOrganization is null) throw new InvalidOperationException("Select an organization before configuring SMTP.");
        if (string.IsNullOrWhiteSpace(SmtpHost) || string.IsNullOrWhiteSpace(SmtpFromAddress)) throw new InvalidOperationException("SMTP server and From address are required.");
        await _invitationEmailService.SaveAsync(SelectedOrganization.Organization.Id, CurrentSmtpConfiguration(), SmtpPassword);
        // The typed password is cleared once saved and the form reloads from the store, so the box
        // never keeps the secret and HasPassword reflects what was persisted.
        SmtpPassword = string.Empty; LoadSmtpConfiguration();
    }

    private void ShowInvitationError(string heading, Exception exception)
    {
        // Only mail transport failures get the port and TLS hints; other errors show their own
        // message unchanged.
        var message = exception is System.Net.Mail.SmtpException || (exception.GetType().Namespace?.StartsWith("MailKit", StringComparison.Ordinal) ?? false)
            ? exception.Message + " Confirm the SMTP server, port, TLS mode, username, and provider-required credential. Port 465 uses implicit SSL; port 587 uses STARTTLS. You can still use SAVE INVITATION FILE."
            : exception.Message;
        StatusMessage = $"{heading}: {message}";
        MessageBox.Show(StatusMessage, heading, MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    [RelayCommand]
    private async Task RefreshAnvilUsersAsync() => await RefreshAnvilUsersAsync(null);

    private async Task RefreshAnvilUsersAsync(Guid? selectedId)
    {
        if (SelectedOrganization is null) return;
        AnvilUsers.Clear();
        foreach (var user in await _userAccessStore.GetUsersAsync(SelectedOrganization.Organization.Id)) AnvilUsers.Add(user);
        UserEngineerAccess.Clear();
        // Access rows are rebuilt from the organization's current engineers, so all checkboxes
        // reset until a user is loaded again.
        foreach (var engineer in await _administrationService.GetEngineersAsync(SelectedOrganization.Organization.Id)) UserEngineerAccess.Add(new EngineerAccessSelection(engineer));
        // The user with the given id is reselected if still present, otherwise the first one, or
        // none for an empty list.
        SelectedAnvilUser = AnvilUsers.FirstOrDefault(user => user.UserId == selectedId) ?? AnvilUsers.FirstOrDefault();
    }

    [RelayCommand] private void OpenAbout() => OpenExternal(AboutUrl);
    [RelayCommand] private void OpenLicenseAgreement() => OpenExternal(LicenseAgreementUrl);
    [RelayCommand] private void OpenTermsOfService() => OpenExternal(TermsOfServiceUrl);
    [RelayCommand] private void ContactSupport() => OpenExternal($"mailto:{SupportEmail}?subject=Forge%20Anvil%20Support");
    [RelayCommand] private void ContactBilling() => OpenExternal($"mailto:{BillingEmail}?subject=Forge%20Anvil%20Billing");

    /// <summary>
    /// Launch failures only update the status; the caller is never told.
    /// </summary>
    private void OpenExternal(string target)
    {
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target) { UseShellExecute = true }); }
        catch (Exception exception) { StatusMessage = $"Could not open {target}: {exception.Message}"; }
    }
}
