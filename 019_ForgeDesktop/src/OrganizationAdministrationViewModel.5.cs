/*
 * Holds the editable state behind an organization administration screen: the hammer pairing code,
 * customer and project forms, backup settings and status, license details, and anvil user
 * selection. Each [ObservableProperty] field makes the CommunityToolkit generator emit a public
 * property (for example CustomerName for _customerName) that raises change notifications, so bound
 * controls update when values are assigned.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Forge.Operations.Abstractions;
using Forge.Registries.Sqlite;

namespace Forge.Desktop;

public sealed partial class OrganizationAdministrationViewModel : ObservableObject
{
    /// <summary>
    /// Starts empty, so the pairing field shows blank until a code is entered or assigned.
    /// </summary>
    [ObservableProperty]
    private string _hammerPairingCode = "";

    [ObservableProperty]
    private TrustedHammer? _selectedTrustedHammer;

    [ObservableProperty]
    private CustomerAccount? _selectedCustomer;

    [ObservableProperty]
    private string _customerName = "";

    [ObservableProperty]
    private string _customerBillingEmail = "";

    [ObservableProperty]
    private bool _customerPortalEnabled = true;

    [ObservableProperty]
    private EngineeringProject? _selectedProject;

    [ObservableProperty]
    private string _projectName = "";

    [ObservableProperty]
    private string _projectDescription = "";

    [ObservableProperty]
    private CustomerAccount? _projectCustomer;

    /// <summary>
    /// Defaults to None, so the hourly rate and fixed fee below start at 0 with no billing model
    /// selected.
    /// </summary>
    [ObservableProperty]
    private ProjectBillingModel _projectBillingModel = ProjectBillingModel.None;

    [ObservableProperty]
    private decimal _projectHourlyRate;

    [ObservableProperty]
    private decimal _projectFixedFee;

    /// <summary>
    /// New projects start in USD unless the currency is changed.
    /// </summary>
    [ObservableProperty]
    private string _projectCurrency = "USD";

    [ObservableProperty]
    private string _projectDevelopmentUrl = "";

    [ObservableProperty]
    private string _projectProductionUrl = "";

    [ObservableProperty]
    private AnvilBackupArchive? _selectedBackup;

    /// <summary>
    /// Seeded with readable defaults so the backup form shows a schedule and 14-day retention
    /// before anything is saved.
    /// </summary>
    [ObservableProperty]
    private string _backupSchedule = "Daily 02:30";

    [ObservableProperty]
    private int _backupRetentionDays = 14;

    [ObservableProperty]
    private bool _sharePointBackupEnabled;

    [ObservableProperty]
    private string _sharePointBackupPath = "";

    [ObservableProperty]
    private bool _googleDriveBackupEnabled;

    [ObservableProperty]
    private string _googleDriveBackupPath = "";

    /// <summary>
    /// The status texts start as placeholder messages rather than empty strings, so the screen
    /// reads sensibly before any backup or license check runs.
    /// </summary>
    [ObservableProperty]
    private string _backupHealthStatus = "Backup has not run yet.";

    [ObservableProperty]
    private string _lastBackupStatus = "No backup has run yet.";

    [ObservableProperty]
    private string _licenseStatus = "No license check has run yet.";

    [ObservableProperty]
    private string _licenseMessage = "";

    [ObservableProperty]
    private string _licenseInstanceId = "";

    [ObservableProperty]
    private string _licenseCouponCode = "";

    [ObservableProperty]
    private string _licenseRecoveryCode = "";

    [ObservableProperty]
    private int _licenseGraceDaysRemaining;

    /// <summary>
    /// Starts true, so operations count as allowed until a license check sets it otherwise.
    /// </summary>
    [ObservableProperty]
    private bool _licenseOperationAllowed = true;

    [ObservableProperty]
    private AnvilUserAccount? _selectedAnvilUser;

    [ObservableProperty]
    private string _anvilUserName = "";
}
