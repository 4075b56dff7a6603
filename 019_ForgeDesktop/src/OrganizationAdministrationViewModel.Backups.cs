/*
 * Adds administration commands to the partial view model: listing and revoking trusted Hammer
 * workstations, resetting the customer and project editors, reloading business records into a
 * billing ledger, and managing backups through the backup service. Commands read the selected
 * organization or selected item and report outcomes through StatusMessage. Each list reload clears
 * an observable collection, refills it from an async store, and then sets a selection. The create,
 * validate and save-policy backup commands end by calling RefreshBackupsAsync, so health, archive
 * list and last-backup text follow the change. Static helpers read the provisioning-state JSON
 * under the common application data folder for director details and the Anvil certificate's
 * SHA-256 hash.
 */
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Forge.AI.Abstractions;
using Forge.Domain;
using Forge.EngineerRegistry.Abstractions;
using Forge.OrganizationRegistry.Abstractions;
using Forge.Onboarding;
using Forge.NodeRegistry.Abstractions;
using Forge.NodeRegistry.Sqlite;
using Forge.Operations;
using Forge.Operations.Abstractions;
using Forge.CustomerPortal.Abstractions;
using Forge.Registries.Sqlite;
using Forge.Memory.Abstractions;
using Forge.Licensing.Contracts;
using Microsoft.Extensions.DependencyInjection;

namespace Forge.Desktop;

public sealed partial class OrganizationAdministrationViewModel : ObservableObject
{
    /// <summary>Reloads Anvil's authoritative trusted-workstation ledger from the current server.</summary>
    [RelayCommand]
    private async Task RefreshTrustedHammersAsync()
    {
        // Without a selected organization the method returns before clearing, so the previous rows
        // stay on screen.
        if (SelectedOrganization is null)
        {
            return;
        }

        // The id is captured before the collection is cleared so the same workstation can be
        // reselected once the list is rebuilt.
        var selectedId = SelectedTrustedHammer?.HammerId;
        TrustedHammers.Clear();
        foreach (var hammer in await _hammerTrustStore.GetTrustedAsync(SelectedOrganization.Organization.Id))
        {
            // Revoked records are retained by Anvil for audit. The administrator workbench is a
            // trust-management surface, not a forensic viewer; prevent a surplus row from
            // wrongly suggesting that it can be revoked again.
            if (!hammer.Revoked)
            {
                TrustedHammers.Add(hammer);
            }
        }
        // Falls back to the first remaining row, or to null when no unrevoked record exists; for
        // example, right after a revoke the revoked Hammer is gone and the first other row is
        // chosen.
        SelectedTrustedHammer = TrustedHammers.FirstOrDefault(item => item.HammerId == selectedId)
            ?? TrustedHammers.FirstOrDefault();
    }

    /// <summary>Revokes the selected workstation's Anvil-issued trust immediately.</summary>
    [RelayCommand]
    private async Task RevokeTrustedHammerAsync()
    {
        // Both an organization and a Hammer must be selected, otherwise the command does nothing.
        if (SelectedOrganization is null || SelectedTrustedHammer is null)
        {
            return;
        }

        // Name and machine are copied now because RefreshTrustedHammersAsync below replaces
        // SelectedTrustedHammer, and the final status message still needs them.
        var name = SelectedTrustedHammer.Name;
        var machine = SelectedTrustedHammer.MachineName;
        // The default result is No, so dismissing the dialog with Enter does not revoke.
        var decision = System.Windows.MessageBox.Show(
            $"Revoke trust for {name} on {machine}?\n\n" +
            "Anvil will reject that Hammer immediately, including any access token it already holds. " +
            "Permanent engineering knowledge remains safe in Anvil. Pair the workstation again only if it is recovered and trusted.",
            "Revoke Hammer Trust",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning,
            System.Windows.MessageBoxResult.No);
        if (decision != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            var hammerId = SelectedTrustedHammer.HammerId;
            // `changed` tells whether this call altered the record, and FindAsync then reads the
            // stored state so an earlier revocation can be told apart from a missing record.
            var changed = await _hammerTrustStore.RevokeAsync(hammerId, SelectedOrganization.Organization.Id);
            var stored = await _hammerTrustStore.FindAsync(hammerId);
            var revoked = stored?.Revoked == true;
            await RefreshTrustedHammersAsync();
            // Three outcomes: changed and revoked gives "revoked"; revoked but unchanged gives
            // "already revoked"; anything else, including no stored record, gives the not-found
            // message.
            StatusMessage = changed && revoked
                ? $"{name} trust revoked. Anvil will now reject every request from that workstation."
                : revoked
                    ? $"{name} was already revoked. Anvil continues to reject that workstation."
                    : $"{name} could not be revoked because its trust record was not found. Refresh the list and try again.";
        }
        catch (Exception exception)
        {
            // Failures appear both in the status line and in a warning dialog.
            StatusMessage = $"Hammer trust could not be revoked: {exception.Message}";
            System.Windows.MessageBox.Show(StatusMessage, "Revoke Hammer Trust",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
    }


    /// <summary>Begins a new customer account without changing engineer records.</summary>
    [RelayCommand]
    private void NewCustomer()
    {
        // Only the customer selection and customer form fields are reset; engineer properties are
        // left as they are.
        SelectedCustomer = null;
        CustomerName = CustomerBillingEmail = string.Empty;
        CustomerPortalEnabled = false;
    }


    /// <summary>Begins a new delivery project with explicit fixed-fee or hourly terms.</summary>
    [RelayCommand]
    private void NewProject()
    {
        SelectedProject = null;
        ProjectName = ProjectDescription = ProjectProductionUrl = ProjectDevelopmentUrl = string.Empty;
        ProjectCustomer = null;
        // The form restarts on fixed-fee terms with both amounts at 0m and the currency set to
        // USD.
        ProjectBillingModel = ProjectBillingModel.FixedFee;
        ProjectFixedFee = ProjectHourlyRate = 0m;
        ProjectCurrency = "USD";
    }

    /// <summary>
    /// Blank or whitespace-only input becomes null, and other input is trimmed; for example "  a  "
    /// becomes "a" and "   " becomes null.
    /// </summary>
    private static string? OptionalUrl(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>Opens the permanent advisory workbench linked to the selected Sparks project.</summary>
    [RelayCommand]
    private void OpenProjectWorkbook()
    {
        if (SelectedProject is null)
        {
            StatusMessage = "Select a project to open its permanent Engineering Workbook.";
            return;
        }

        // The workbook window is owned by the open administration window when one exists,
        // otherwise the owner stays null; Show opens it without blocking.
        var owner = System.Windows.Application.Current.Windows.OfType<OrganizationAdministrationWindow>().FirstOrDefault();
        new AnvilProjectWorkbookWindow(SelectedProject, _projectWorkbookStore) { Owner = owner }.Show();
    }

    /// <summary>Reloads customer/project pickers and the billing ledger.</summary>
    [RelayCommand]
    private async Task RefreshBusinessRecordsAsync()
    {
        // Passing null ids keeps the current customer and project selections instead of looking
        // them up again.
        await RefreshBusinessRecordsAsync(null, null);
    }

    /// <summary>Permits normal administration only while the locally cached signed instance license is active.</summary>
    private bool EnsureLicensedForOperation()
    {
        // Returns true with no side effects when licensed; otherwise it sets the locked message
        // and returns false, so a caller can stop before changing data.
        if (LicenseOperationAllowed)
        {
            return true;
        }

        StatusMessage = "TelraZo is locked until its instance license is activated. No customer data was changed.";
        return false;
    }


    /// <summary>Reloads the backup policy, visible health state, and the retained archive list.</summary>
    [RelayCommand]
    private async Task RefreshBackupsAsync()
    {
        try
        {
            // Policy values are copied into bindable properties; only the first destination of
            // each remote type is read, and a missing destination shows as disabled with an empty
            // path.
            var policy = await _backupService.GetPolicyAsync();
            BackupSchedule = policy.Schedule;
            BackupRetentionDays = policy.RetentionDays;
            var shareDestination = policy.Destinations.FirstOrDefault(item => item.Type == "SharePoint");
            SharePointBackupEnabled = shareDestination?.Enabled == true;
            SharePointBackupPath = shareDestination?.Path ?? string.Empty;
            var googleDestination = policy.Destinations.FirstOrDefault(item => item.Type == "GoogleDrive");
            GoogleDriveBackupEnabled = googleDestination?.Enabled == true;
            GoogleDriveBackupPath = googleDestination?.Path ?? string.Empty;
            Backups.Clear();
            foreach (var backup in await _backupService.GetBackupsAsync())
            {
                Backups.Add(backup);
            }
            // The first archive returned by the service becomes the selection and feeds the
            // last-backup line below.
            SelectedBackup = Backups.FirstOrDefault();
            var health = await _backupService.GetHealthAsync();
            // A null report means none has arrived yet; otherwise the status is upper-cased, so
            // status "ok" with message "Fine" shows as "OK / Fine".
            BackupHealthStatus = health is null ? "Sytato has not received a backup health report yet." : $"{health.Status.ToUpperInvariant()} / {health.Message}";
            // Length is in bytes and is shown in mebibytes with one decimal: 5_242_880 / 1_048_576
            // = 5.0 MB.
            LastBackupStatus = SelectedBackup is null ? "No validated backup has been found yet." : $"{ServerLocalTime.Format(SelectedBackup.CreatedAt)} / {SelectedBackup.FileName} / {SelectedBackup.Length / 1_048_576d:N1} MB";
        }
        catch (Exception exception)
        {
            // Any failure from the policy, archive list or health calls is shown in the health
            // line rather than in StatusMessage.
            BackupHealthStatus = $"ATTENTION REQUIRED / {exception.Message}";
        }
    }


    /// <summary>Asks Sytato and the backup service to create and validate an encrypted archive.</summary>
    [RelayCommand]
    private async Task CreateBackupAsync()
    {
        // IsBusy is cleared in finally, so a failed backup does not leave the window marked busy.
        IsBusy = true;
        try
        {
            StatusMessage = "Sytato is creating and validating a local-first Anvil backup...";
            var backup = await _backupService.CreateAsync();
            StatusMessage = $"Backup {backup.FileName} completed and passed integrity validation.";
            // RefreshBackupsAsync catches its own exceptions, so a refresh problem here cannot
            // replace the success message with "Backup failed".
            await RefreshBackupsAsync();
        }
        catch (Exception exception)
        {
            StatusMessage = $"Backup failed: {exception.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Validates the selected archive's database signatures, manifest, and organization identity.</summary>
    [RelayCommand]
    private async Task ValidateBackupAsync()
    {
        if (SelectedBackup is null)
        {
            return;
        }

        try
        {
            // The service returns the archive's details, including the company name used in the
            // message; any validation failure is thrown and reported by the catch below.
            var archive = await _backupService.ValidateAsync(SelectedBackup.Path);
            StatusMessage = $"{archive.FileName} is a valid TelraZo backup for {archive.CompanyName}.";
            await RefreshBackupsAsync();
        }
        catch (Exception exception)
        {
            StatusMessage = $"Backup validation failed: {exception.Message}";
        }
    }


    /// <summary>
    /// Saves Sytato's schedule and cross-platform destination policy. Destinations marked for
    /// remote replication are prepared by the scheduled service; this foundation deliberately
    /// never silently abandons local protection if a remote integration is not configured yet.
    /// </summary>
    [RelayCommand]
    private async Task SaveBackupPolicyAsync()
    {
        // The local destination path is always CommonApplicationData\Forge\Backups and is always
        // enabled, whatever the user entered for the remote destinations.
        var localPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Forge", "Backups");
        // Retention is clamped to 1..3650 days, so 0 becomes 1 and 5000 becomes 3650; the schedule
        // and remote paths are trimmed before saving.
        var policy = new AnvilBackupPolicy(
            "forge.backup-policy/v1",
            BackupSchedule.Trim(),
            Math.Clamp(BackupRetentionDays, 1, 3650),
            "Optimal",
            "Platform protected storage; decrypted secrets are never included",
            true,
            new[]
            {
                new BackupDestinationConfiguration("LocalStorage", "Anvil Local Backups", true, localPath),
                new BackupDestinationConfiguration("SharePoint", "Microsoft SharePoint", SharePointBackupEnabled, SharePointBackupPath.Trim()),
                new BackupDestinationConfiguration("GoogleDrive", "Google Drive", GoogleDriveBackupEnabled, GoogleDriveBackupPath.Trim())
            });
        await _backupService.SavePolicyAsync(policy);
        StatusMessage = "Sytato saved the backup policy. Local protection remains mandatory; remote replication is additive.";
        await RefreshBackupsAsync();
    }


    /// <summary>Restores the selected backup after confirmation.</summary>
    [RelayCommand]
    private async Task RestoreBackupAsync()
    {
        if (SelectedBackup is null)
        {
            return;
        }

        var result = System.Windows.MessageBox.Show($"Restore {SelectedBackup.FileName}?\n\nSytato will validate the archive again, preserve the current database as a safety copy, close Administration, restore the organization, and restart Anvil.\n\nOn a replacement server, the new server certificate is preserved. Hammer and Spark devices must be trusted again, and external credentials must be re-entered.",
            "Restore TelraZo", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning);
        if (result != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            // The restore is only queued here, together with this process's id, and the
            // application shuts down right after; the restore does not run inside this method.
            await _backupService.QueueRestoreAsync(SelectedBackup.Path, Environment.ProcessId);
            System.Windows.Application.Current.Shutdown();
        }
        catch (Exception exception)
        {
            StatusMessage = $"Restore could not be prepared: {exception.Message}";
        }
    }


    /// <summary>Copies connection details without inventing a certificate fingerprint in the activation ceremony.</summary>
    [RelayCommand]
    private void CopyHammerConnection()
    {
        // Two lines joined with the platform newline: "Anvil: " plus the address, then
        // "Engineering Director: " plus the email.
        System.Windows.Clipboard.SetText($"Anvil: {HammerAnvilAddress}{Environment.NewLine}Engineering Director: {HammerDirectorEmail}");
        StatusMessage = "Hammer connection details copied. Open Forge Hammer and choose Connect to Anvil.";
    }

    /// <summary>Copies the complete one-time Hammer pairing token that the Windows service returned.</summary>
    [RelayCommand]
    private void CopyHammerPairingToken()
    {
        // A whitespace-only token counts as missing, so nothing is placed on the clipboard.
        if (string.IsNullOrWhiteSpace(HammerPairingCode))
        {
            StatusMessage = "Generate a one-time Hammer pairing token first.";
            return;
        }

        System.Windows.Clipboard.SetText(HammerPairingCode);
        StatusMessage = "The complete Hammer pairing token, including its forge-pair prefix, was copied to the clipboard.";
    }

    /// <summary>
    /// Customers and projects are reloaded before billing because each ledger row looks up customer
    /// and project names in those freshly filled collections; engineer names come from Engineers as
    /// it stands, since this method does not reload it.
    /// </summary>
    private async Task RefreshBusinessRecordsAsync(Guid? selectedCustomerId = null, Guid? selectedProjectId = null)
    {
        if (SelectedOrganization is null)
        {
            return;
        }

        Customers.Clear();
        foreach (var customer in await _operationsStore.GetCustomersAsync(SelectedOrganization.Organization.Id))
        {
            Customers.Add(customer);
        }

        Projects.Clear();
        foreach (var project in await _operationsStore.GetProjectsAsync(SelectedOrganization.Organization.Id))
        {
            Projects.Add(project);
        }

        BillingRecords.Clear();
        foreach (var billing in await _operationsStore.GetBillingAsync(SelectedOrganization.Organization.Id))
        {
            var customerIdValue = billing.CustomerId;
            var projectIdValue = billing.ProjectId;
            // Lookups that find nothing fall back to "Unknown ..." labels, while a null customer
            // id shows "Internal" and a null project id shows "Unassigned".
            BillingRecords.Add(new BillingLedgerItem(
                billing,
                Engineers.FirstOrDefault(item => item.EngineerId == billing.EngineerId)?.DisplayName ?? "Unknown engineer",
                customerIdValue is { } customerIdentity
                    ? Customers.FirstOrDefault(item => item.CustomerId == customerIdentity)?.Name ?? "Unknown customer"
                    : "Internal",
                projectIdValue is { } projectIdentity
                    ? Projects.FirstOrDefault(item => item.ProjectId == projectIdentity)?.Name ?? "Unknown project"
                    : "Unassigned"));
        }

        // A null id keeps the current selection object; an id that is no longer in the reloaded
        // list leaves the selection null.
        SelectedCustomer = selectedCustomerId is null ? SelectedCustomer : Customers.FirstOrDefault(item => item.CustomerId == selectedCustomerId.Value);
        SelectedProject = selectedProjectId is null ? SelectedProject : Projects.FirstOrDefault(item => item.ProjectId == selectedProjectId.Value);
    }

    private string ImportAsset(string source, string category)
    {
        // The file goes into a category subfolder of the asset directory under a new GUID name
        // with the source extension lower-cased, so "Logo.PNG" becomes 32 hex digits plus ".png";
        // the full destination path is returned.
        var directory = Path.Combine(_paths.AssetDirectory, category);
        Directory.CreateDirectory(directory);
        var destination = Path.Combine(directory, $"{Guid.NewGuid():N}{Path.GetExtension(source).ToLowerInvariant()}");
        // With overwrite false, an existing file at the destination makes the copy throw instead
        // of being replaced.
        File.Copy(source, destination, overwrite: false);
        return destination;
    }


    private static string ReadDirectorEmail()
    {
        try
        {
            // Any read or parse failure, a missing property, or a JSON null value yields the
            // generic "Engineering Director account" label instead of throwing.
            using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Forge", "provisioning-state.json")));
            return document.RootElement.TryGetProperty("directorEmail", out var email)
                ? email.GetString() ?? "Engineering Director account"
                : "Engineering Director account";
        }
        catch
        {
            return "Engineering Director account";
        }
    }

    /// <summary>
    /// Unlike ReadDirectorEmail, errors propagate: a missing file, a missing
    /// "engineeringDirectorId" property or a non-GUID value throws to the caller.
    /// </summary>
    private static Guid ReadDirectorId() =>
        JsonDocument.Parse(File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Forge", "provisioning-state.json")))
            .RootElement.GetProperty("engineeringDirectorId").GetGuid();

    private static string ReadAnvilCertificateSha256()
    {
        using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Forge", "provisioning-state.json")));
        // A JSON null thumbprint throws with a specific message, and an absent property throws
        // from GetProperty.
        var thumbprint = document.RootElement.GetProperty("anvilCertificateThumbprint").GetString()
            ?? throw new InvalidOperationException("Anvil certificate identity is missing from provisioning state.");

        // The LocalMachine personal store is opened read-only; with validOnly false, a certificate
        // still matches even if it is expired or does not chain to a trusted root.
        using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadOnly);
        // Online activation must pin the transport certificate the end user is about to trust.
        // Thumbprint alone leaves the offline fallback path undefined; the canonical Anvil
        // certificate itself is the smallest shared contract for the Lock-bound opaque token.
        var certificate = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, validOnly: false)
            .OfType<X509Certificate2>()
            .FirstOrDefault() ?? throw new InvalidOperationException("The provisioned Anvil certificate was not found.");
        // The stored thumbprint is used only to locate the certificate; the result is its SHA-256
        // hash as a hex string.
        return certificate.GetCertHashString(HashAlgorithmName.SHA256);
    }

    /// <summary>
    /// Conservative legacy migration value. New customer-specific credentials should always
    /// provide their exact commercial threshold from the administration console.
    /// </summary>
    private static Forge.OrganizationRegistry.Abstractions.ProviderFundingPolicy DefaultFunding(string providerProfile) => new(
        0, "USD", 10, 50, 50, 0, 0,
        string.Equals(providerProfile, "Anthropic", StringComparison.OrdinalIgnoreCase)
            ? "https://console.anthropic.com/settings/billing"
            : "https://platform.openai.com/settings/organization/billing/overview",
        DateTimeOffset.UtcNow);

    /// <summary>
    /// Uses the same ServerLocalTime formatter as the last-backup line in RefreshBackupsAsync.
    /// </summary>
    private static string FormatLocalTime(DateTimeOffset value) => ServerLocalTime.Format(value);

}
