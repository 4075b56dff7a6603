using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using System.Net.NetworkInformation;
using System.Text.Json;
using Forge.Contracts;
using Forge.EngineerRegistry.Abstractions;
using Forge.NodeRegistry.Abstractions;
using Forge.Operations.Abstractions;
using Forge.Onboarding;
using Forge.Registries.Sqlite;

namespace Forge.Desktop;

public sealed partial class OrganizationAdministrationViewModel : ObservableObject
{
#if false // Repeats the service fields that OrganizationAdministrationViewModel.Initialization.cs declares and assigns; left out of the build.
    /// <summary>
    /// The dependency fields are all mutable and set elsewhere in this partial class; nothing here
    /// assigns them, so they are null until that code runs.
    /// </summary>
    private IOrganizationAdministrationService _administration;
    private IDesktopFileDialogService _fileDialogs;
    private IEngineerRegistry _engineerRegistry;
    private ISentinelConfigurationStore _sentinelConfigurationStore;
    private ISparkRegistry _sparkRegistry;
    private IPlatformOperationsStore _operationsStore;
    private IProjectWorkbookStore _workbookStore;
    private HammerTrustStore _trustStore;
    private AnvilUserAccessStore _userAccessStore;
    private AnvilInvitationEmailService _invitationEmailService;
    private IAnvilBackupService _backupService;
    private IOnboardingDialogService _dialogs;
    private AnvilLicenseAdministrationService _licenseAdministration;
    private ForgeRuntimePaths _runtimePaths;
    private AnvilAdministrationContext _administrationContext;
#endif
    /// <summary>
    /// Kept apart from SelectedOrganization. This holds a record of its own, which may differ from
    /// what the list selection currently points to.
    /// </summary>
    private OrganizationAdministrationRecord? _selectedRecord;
    /// <summary>
    /// Kept apart from SelectedEngineer in the same way as _selectedRecord, so the list selection
    /// and this record can differ.
    /// </summary>
    private EngineerProfile? _selectedEngineerRecord;

    /// <summary>
    /// [ObservableProperty] generates a public SelectedOrganization property with change
    /// notification. Binding goes through that generated property, never through this field.
    /// </summary>
    [ObservableProperty]
    private OrganizationAdministrationRecord? _selectedOrganization;

    [ObservableProperty]
    private EngineerProfile? _selectedEngineer;

    /// <summary>
    /// When this flag is set, the view shows archived engineers as well.
    /// </summary>
    [ObservableProperty]
    private bool _showArchivedEngineers;

    [ObservableProperty]
    private string _organizationName = string.Empty;

    [ObservableProperty]
    private string _shortName = string.Empty;

    /// <summary>
    /// This default is the same key as _engineerTheme's default, so a new engineer starts on the
    /// organization's default accent.
    /// </summary>
    [ObservableProperty]
    private string _accent = "forge-teal";

    [ObservableProperty]
    private string? _logoPath;

    /// <summary>
    /// The default provider profile goes with the Anthropic model default below. Changing one
    /// without the other gives a mismatched provider and model.
    /// </summary>
    [ObservableProperty]
    private string _providerProfile = "anthropic";

    [ObservableProperty]
    private string _model = ForgeOrganizationConfiguration.DefaultAnthropicModel;

    /// <summary>
    /// This field holds the key text as typed. _credentialStatus is a separate string, so a stored
    /// key can have a status while this field stays empty.
    /// </summary>
    [ObservableProperty]
    private string _apiKey = string.Empty;

    [ObservableProperty]
    private string _credentialStatus = string.Empty;

    [ObservableProperty]
    private string _relayConfiguration = string.Empty;

    /// <summary>
    /// The memory limits default to 8,000 tokens, 40 facts, 12 history items, 12 events and 8
    /// decisions. They are plain ints with no range check at this point.
    /// </summary>
    [ObservableProperty]
    private int _maximumWorkingMemoryTokens = 8_000;

    [ObservableProperty]
    private int _recentFacts = 40;

    [ObservableProperty]
    private int _recentHistoryItems = 12;

    [ObservableProperty]
    private int _recentEngineeringEvents = 12;

    [ObservableProperty]
    private int _recentDecisions = 8;

    [ObservableProperty]
    private string _defaultRulesOfEngagementTemplate = string.Empty;

    [ObservableProperty]
    private string _projectMemoryPolicy = string.Empty;

    /// <summary>
    /// Funding amounts are decimal, not double, so money totals and thresholds compare exactly.
    /// </summary>
    [ObservableProperty]
    private decimal _providerCurrentLoad;

    [ObservableProperty]
    private string _providerCurrency = BillingPolicy.DefaultCurrency;

    [ObservableProperty]
    private decimal _providerRechargeThreshold;

    [ObservableProperty]
    private decimal _providerRechargeTarget;

    [ObservableProperty]
    private decimal _providerMonthlyRechargeCap;

    /// <summary>
    /// Costs are given per million tokens. For example, 3 per million input and 15 per million
    /// output makes 200,000 input plus 50,000 output tokens cost 0.6 + 0.75 = 1.35.
    /// </summary>
    [ObservableProperty]
    private decimal _providerInputCostPerMillionTokens;

    [ObservableProperty]
    private decimal _providerOutputCostPerMillionTokens;

    [ObservableProperty]
    private string? _providerBillingPortalUrl;

    [ObservableProperty]
    private string _providerFundingUpdatedDisplay = "Not recorded";

    [ObservableProperty]
    private string _engineerDisplayName = string.Empty;

    [ObservableProperty]
    private string _engineerRole = string.Empty;

    [ObservableProperty]
    private string _engineerProduct = string.Empty;

    [ObservableProperty]
    private string _engineerTheme = "forge-teal";

    [ObservableProperty]
    private string? _engineerAvatarPath;

    /// <summary>
    /// This is true by default, and the engineer's profile defaults to "inherit", so a new engineer
    /// uses the organization's provider until either value changes.
    /// </summary>
    [ObservableProperty]
    private bool _engineerUseOrganizationProvider = true;

    [ObservableProperty]
    private string _engineerProviderProfile = "inherit";

    [ObservableProperty]
    private string _engineerProviderModel = string.Empty;

    [ObservableProperty]
    private string _engineerProviderApiKey = string.Empty;

    [ObservableProperty]
    private string _engineerProviderCredentialStatus = string.Empty;

    [ObservableProperty]
    private string _statusMessage = "Choose an organization, or create one to begin.";

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private SparkRegistration? _selectedSpark;

    [ObservableProperty]
    private string _sparkName = string.Empty;

    [ObservableProperty]
    private string _sparkEnrollmentCode = string.Empty;

    [ObservableProperty]
    private string _hammerPairingCode = string.Empty;

    [ObservableProperty]
    private TrustedHammer? _selectedTrustedHammer;

    [ObservableProperty]
    private CustomerAccount? _selectedCustomer;

    [ObservableProperty]
    private string _customerName = string.Empty;

    [ObservableProperty]
    private string? _customerBillingEmail;

    [ObservableProperty]
    private bool _customerPortalEnabled;

    [ObservableProperty]
    private EngineeringProject? _selectedProject;

    [ObservableProperty]
    private string _projectName = string.Empty;

    [ObservableProperty]
    private string? _projectDescription;

    [ObservableProperty]
    private CustomerAccount? _projectCustomer;

    /// <summary>
    /// Both the hourly rate and the fixed fee are kept whichever billing model is chosen. Only one
    /// of them applies, depending on this value.
    /// </summary>
    [ObservableProperty]
    private ProjectBillingModel _projectBillingModel = ProjectBillingModel.TimeAndMaterials;

    [ObservableProperty]
    private decimal _projectHourlyRate;

    [ObservableProperty]
    private decimal _projectFixedFee;

    [ObservableProperty]
    private string _projectCurrency = BillingPolicy.DefaultCurrency;

    [ObservableProperty]
    private string? _projectDevelopmentUrl;

    [ObservableProperty]
    private string? _projectProductionUrl;

    [ObservableProperty]
    private AnvilBackupArchive? _selectedBackup;

    /// <summary>
    /// "off" is the default, so backups do not run on a schedule until a different value is set.
    /// </summary>
    [ObservableProperty]
    private string _backupSchedule = "off";

    [ObservableProperty]
    private int _backupRetentionDays = 90;

    [ObservableProperty]
    private bool _sharePointBackupEnabled;

    [ObservableProperty]
    private string _sharePointBackupPath = string.Empty;

    [ObservableProperty]
    private bool _googleDriveBackupEnabled;

    [ObservableProperty]
    private string _googleDriveBackupPath = string.Empty;

    /// <summary>
    /// This field has no initializer, unlike the other string fields, so it stays null until it is
    /// assigned.
    /// </summary>
    [ObservableProperty]
    private string _backupHealthStatus;

    [ObservableProperty]
    private string _lastBackupStatus = "Not recorded";

    [ObservableProperty]
    private string _licenseStatus = "Trial";

    [ObservableProperty]
    private string _licenseMessage = string.Empty;

    [ObservableProperty]
    private string _licenseInstanceId = string.Empty;

    [ObservableProperty]
    private string _licenseCouponCode = string.Empty;

    [ObservableProperty]
    private string _licenseRecoveryCode = string.Empty;

    /// <summary>
    /// This starts at 14 alongside the "Trial" status, and operations are allowed by default until
    /// license checks change these values.
    /// </summary>
    [ObservableProperty]
    private int _licenseGraceDaysRemaining = 14;

    [ObservableProperty]
    private bool _licenseOperationAllowed = true;

    [ObservableProperty]
    private AnvilUserAccount? _selectedAnvilUser;

    [ObservableProperty]
    private string _anvilUserName = string.Empty;

    [ObservableProperty]
    private string _anvilUserEmail = string.Empty;

    [ObservableProperty]
    private string _anvilUserRole = "EngineeringDirector";

    [ObservableProperty]
    private bool _anvilUserEnabled = true;

    [ObservableProperty]
    private decimal _anvilUserHumanCostRate;

    [ObservableProperty]
    private string _anvilUserRateCurrency = ForgeOrganizationConfiguration.DefaultCurrency;

    /// <summary>
    /// Null here means no effective time has been recorded for the rate.
    /// </summary>
    [ObservableProperty]
    private DateTimeOffset? _anvilUserRateEffectiveAt;

    [ObservableProperty]
    private string _smtpHost = string.Empty;

    /// <summary>
    /// Port 587 with TLS on is the usual mail submission setup. If the port changes, check that the
    /// TLS setting still fits it.
    /// </summary>
    [ObservableProperty]
    private int _smtpPort = 587;

    [ObservableProperty]
    private bool _smtpUseTls = true;

    [ObservableProperty]
    private string _smtpUsername = string.Empty;

    /// <summary>
    /// This field holds the password only as entered. _smtpHasPassword is a separate flag for
    /// whether one is already set, so this field can be empty while a password exists.
    /// </summary>
    [ObservableProperty]
    private string _smtpPassword = string.Empty;

    [ObservableProperty]
    private string _smtpFromName = string.Empty;

    [ObservableProperty]
    private string _smtpFromAddress = string.Empty;

    [ObservableProperty]
    private bool _smtpHasPassword;

    [ObservableProperty]
    private string _updateStatus = "Updates are checked from GitHub Releases.";

    [ObservableProperty]
    private string? _availableUpdateUrl;

    [ObservableProperty]
    private SentinelOperatingMode _sentinelMode = SentinelOperatingMode.Disabled;

    [ObservableProperty]
    private string _sentinelAlertRecipients = string.Empty;

    [ObservableProperty]
    private SentinelConfiguration? _sentinelConfiguration;
}
