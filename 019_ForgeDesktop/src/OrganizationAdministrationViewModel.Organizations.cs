/*
 * Drives the organization administration screen. Most commands read the bound form properties,
 * call the administration, license, Spark registry or device enrollment services, then reload the
 * affected list and report the outcome in StatusMessage. The reload helpers replace the
 * Organizations, Engineers and Sparks collections in place and then pick a selection by id,
 * falling back to the first row. Most commands that change data first pass
 * EnsureLicensedForOperation. Three license commands feed one ApplyLicense step that sets every
 * license field. Most commands catch service failures and turn them into status text instead of
 * throwing to the view.
 */
using System.Net.NetworkInformation;
using System.Security.Principal;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Forge.Domain;
using Forge.EngineerRegistry.Abstractions;
using Forge.Licensing.Contracts;
using Forge.NodeRegistry.Abstractions;
using Forge.OrganizationRegistry.Abstractions;

namespace Forge.Desktop;

public sealed partial class OrganizationAdministrationViewModel : ObservableObject
{
    /// <summary>
    /// Anvil administration lists only the organization that owns this Anvil; per-user mode lists
    /// them all.
    /// </summary>
    private async Task ReloadOrganizationsAsync(Guid? selectId = null)
    {
        // In administration mode only the record whose id equals the context's OrganizationId
        // passes the filter; if none does, the list ends up empty.
        var records = await _administrationService.GetOrganizationsAsync();
        Organizations.ReplaceWith(_administrationContext.IsAdministration
            ? records.Where(record => record.Organization.Id == _administrationContext.OrganizationId)
            : records);
        // Without selectId the current selection is left as it is. With one, an id that is not in
        // the list falls back to the first row, and an empty list leaves the selection null.
        if (selectId is not null)
            SelectedOrganization = Organizations.FirstOrDefault(record => record.Organization.Id == selectId) ?? Organizations.FirstOrDefault();
    }

    private async Task ReloadEngineersAsync(Guid organizationId, Guid? selectId = null)
    {
        // An explicit selectId wins over the engineer already selected, so a just-saved engineer
        // is reselected after the list is rebuilt.
        var keep = selectId ?? SelectedEngineer?.EngineerId;
        // Archived engineers are dropped unless ShowArchivedEngineers is set. A selected engineer
        // that is filtered out is replaced by the first remaining one, or by null when none
        // remain.
        Engineers.ReplaceWith((await _administrationService.GetEngineersAsync(organizationId)).Where(engineer => ShowArchivedEngineers || engineer.OperationalState != EngineerOperationalState.Archived));
        SelectedEngineer = Engineers.FirstOrDefault(engineer => engineer.EngineerId == keep) ?? Engineers.FirstOrDefault();
    }

    [RelayCommand]
    private async Task RefreshSparksAsync()
    {
        // With no organization selected, the Spark list is left untouched.
        if (SelectedOrganization is null) return;
        // The id is read before the list is replaced, so the same Spark can be found again among
        // the new rows.
        var selectedId = SelectedSpark?.SparkId;
        Sparks.ReplaceWith(await _sparkRegistry.GetSparksAsync(SelectedOrganization.Organization.Id));
        SelectedSpark = Sparks.FirstOrDefault(spark => spark.SparkId == selectedId) ?? Sparks.FirstOrDefault();
    }

    /// <summary>
    /// The license decides LicenseOperationAllowed. An Anvil without license state, or whose state
    /// cannot be read, stays locked; per-user mode has no instance license.
    /// </summary>
    [RelayCommand]
    private async Task RefreshLicenseAsync()
    {
        try
        {
            var status = await _licenseService.GetStatusAsync(true);
            if (status is null)
            {
                LicenseStatus = _administrationContext.IsAdministration ? "NOT ACTIVATED" : "PER-USER";
                LicenseMessage = _administrationContext.IsAdministration
                    ? "This Anvil has no instance license. TelraZo is locked until it is activated."
                    : "Per-user Forge has no Anvil instance license.";
                LicenseOperationAllowed = !_administrationContext.IsAdministration;
                return;
            }

            ApplyLicense(status);
        }
        catch (Exception exception)
        {
            LicenseStatus = "ATTENTION REQUIRED";
            LicenseMessage = $"The license could not be checked: {exception.Message}";
            LicenseOperationAllowed = !_administrationContext.IsAdministration;
        }
    }

    /// <summary>
    /// Shared by refresh, coupon redemption and recovery completion. Every field on the license
    /// panel comes from the server response, with the status enum's name upper-cased for display.
    /// </summary>
    private void ApplyLicense(AnvilLicenseStatusResponse status)
    {
        LicenseStatus = status.License.Status.ToString().ToUpperInvariant();
        LicenseMessage = status.Message;
        LicenseInstanceId = status.License.AnvilInstanceId.ToString();
        LicenseGraceDaysRemaining = status.GraceDaysRemaining;
        LicenseOperationAllowed = status.OperationAllowed;
    }

    [RelayCommand]
    private async Task RedeemLicenseCouponAsync()
    {
        // Blank codes are rejected before any call. The code is trimmed before redemption and
        // cleared only after the license has been applied.
        if (string.IsNullOrWhiteSpace(LicenseCouponCode)) { StatusMessage = "Enter a license coupon code."; return; }
        try
        {
            ApplyLicense(await _licenseService.RedeemAsync(LicenseCouponCode.Trim()));
            LicenseCouponCode = string.Empty;
            // Repeats the server message that ApplyLicense has just stored.
            StatusMessage = LicenseMessage;
        }
        catch (Exception exception) { StatusMessage = $"License coupon not applied: {exception.Message}"; }
    }

    [RelayCommand]
    private Task CheckoutMonthlyAsync() => CheckoutAsync(LicenseBillingInterval.Monthly);

    [RelayCommand]
    private Task CheckoutAnnualAsync() => CheckoutAsync(LicenseBillingInterval.Annual);

    private async Task CheckoutAsync(LicenseBillingInterval interval)
    {
        try
        {
            // The second argument is passed as null. The URL is opened only when IsWebAddress
            // accepts it; otherwise the user is told to refresh or recover.
            var url = await _licenseService.CheckoutAsync(interval, null);
            if (!IsWebAddress(url)) { StatusMessage = "The License Server did not open a checkout session. Refresh the license or complete recovery first."; return; }
            OpenExternal(url!);
            StatusMessage = "Checkout opened in the browser. Refresh the license once payment is confirmed.";
        }
        catch (Exception exception) { StatusMessage = $"Checkout could not be started: {exception.Message}"; }
    }

    [RelayCommand]
    private async Task RequestLicenseRecoveryAsync()
    {
        try
        {
            var response = await _licenseService.RequestRecoveryAsync();
            // A null response means the request was not accepted. When the server returns a masked
            // address, it is appended in parentheses after the server's message.
            StatusMessage = response is null
                ? "The License Server did not accept the recovery request."
                : response.MaskedEmail is null ? response.Message : $"{response.Message} ({response.MaskedEmail})";
        }
        catch (Exception exception) { StatusMessage = $"License recovery could not be requested: {exception.Message}"; }
    }

    [RelayCommand]
    private async Task CompleteLicenseRecoveryAsync()
    {
        if (string.IsNullOrWhiteSpace(LicenseRecoveryCode)) { StatusMessage = "Enter the recovery verification code."; return; }
        try
        {
            var status = await _licenseService.CompleteRecoveryAsync(LicenseRecoveryCode.Trim());
            if (status is null) { StatusMessage = "The License Server did not accept the recovery code."; return; }
            ApplyLicense(status);
            LicenseRecoveryCode = string.Empty;
            StatusMessage = "License recovery completed. " + LicenseMessage;
        }
        catch (Exception exception) { StatusMessage = $"License recovery not completed: {exception.Message}"; }
    }

    [RelayCommand]
    private void NewOrganization()
    {
        // Clearing both the selection and _selectedRecord makes the next SaveOrganizationAsync
        // create a new id instead of updating the last organization. Provider and memory settings
        // are not reset here, so their current values go into the new organization's
        // configuration.
        SelectedOrganization = null;
        _selectedRecord = null;
        OrganizationName = ShortName = string.Empty;
        LogoPath = null;
        ApiKey = string.Empty;
        CredentialStatus = "NOT CONFIGURED";
        Engineers.Clear();
        StatusMessage = "Enter the new organization, then save it.";
    }

    [RelayCommand]
    private async Task SaveOrganizationAsync()
    {
        if (!EnsureLicensedForOperation()) return;
        if (string.IsNullOrWhiteSpace(OrganizationName) || string.IsNullOrWhiteSpace(ShortName)) { StatusMessage = "Enter the organization name and short name."; return; }
        try
        {
            // An existing record keeps its id and engineer count; a new one gets a fresh Guid and
            // a count of zero.
            var id = _selectedRecord?.Organization.Id ?? Guid.NewGuid();
            var organization = new Organization(id, OrganizationName.Trim(), ShortName.Trim(), Accent.Trim(), LogoPath ?? string.Empty,
                _selectedRecord?.Organization.EngineerCount ?? 0);
            // The stored or default configuration is copied with the form's values laid over it,
            // so fields the form does not show keep their stored values. The currency is trimmed
            // and upper-cased, e.g. " usd " becomes "USD". The funding policy is stamped with the
            // current UTC time.
            var configuration = (_selectedRecord?.Configuration ?? OrganizationAdministrationService.DefaultConfiguration(id)) with
            {
                ProviderProfile = ProviderProfile,
                Model = Model.Trim(),
                RelayConfiguration = RelayConfiguration.Trim(),
                MaximumWorkingMemoryTokens = MaximumWorkingMemoryTokens,
                RecentFacts = RecentFacts,
                RecentHistoryItems = RecentHistoryItems,
                RecentEngineeringEvents = RecentEngineeringEvents,
                RecentDecisions = RecentDecisions,
                DefaultRulesOfEngagementTemplate = DefaultRulesOfEngagementTemplate,
                ProjectMemoryPolicy = ProjectMemoryPolicy,
                ProviderFunding = new ProviderFundingPolicy(ProviderCurrentLoad, ProviderCurrency.Trim().ToUpperInvariant(), ProviderRechargeThreshold,
                    ProviderRechargeTarget, ProviderMonthlyRechargeCap, ProviderInputCostPerMillionTokens, ProviderOutputCostPerMillionTokens,
                    ProviderBillingPortalUrl ?? string.Empty, DateTimeOffset.UtcNow)
            };
            // A blank API key is sent as null. The typed key is cleared right after the save so it
            // does not stay in the view model.
            var saved = await _administrationService.SaveOrganizationAsync(organization, configuration, string.IsNullOrWhiteSpace(ApiKey) ? null : ApiKey.Trim());
            ApiKey = string.Empty;
            // Clearing the selection first makes the reselection in ReloadOrganizationsAsync a
            // change even when the same organization comes back. Whatever reacts to
            // SelectedOrganization therefore runs again with the saved record.
            SelectedOrganization = null;
            await ReloadOrganizationsAsync(saved.Organization.Id);
            StatusMessage = $"{saved.Organization.Name} saved.";
        }
        catch (Exception exception) { StatusMessage = $"Organization not saved: {exception.Message}"; }
    }

    [RelayCommand]
    private void SelectLogo()
    {
        // Only a picked file is imported; cancelling the dialog leaves LogoPath unchanged. The
        // path that ImportAsset returns is stored, not the source path.
        if (_fileDialogService.PickOrganizationLogo() is { } source) LogoPath = ImportAsset(source, "organizations");
    }

    [RelayCommand]
    private void RemoveLogo() => LogoPath = null;

    [RelayCommand]
    private async Task RemoveCredentialAsync()
    {
        // Requires both a license and a selected record with a configuration. The credential is
        // removed by that configuration's organization id and secret reference.
        if (!EnsureLicensedForOperation() || _selectedRecord?.Configuration is not { } configuration) return;
        try
        {
            await _administrationService.RemoveCredentialAsync(configuration.OrganizationId, configuration.SecretReference);
            await ReloadOrganizationsAsync(configuration.OrganizationId);
            StatusMessage = "The organization's AI provider credential was removed.";
        }
        catch (Exception exception) { StatusMessage = $"Credential not removed: {exception.Message}"; }
    }

    [RelayCommand]
    private void OpenProviderBilling()
    {
        if (IsWebAddress(ProviderBillingPortalUrl)) OpenExternal(ProviderBillingPortalUrl!);
    }

    [RelayCommand]
    private async Task SaveEngineerAsync()
    {
        // The edit is applied to a copy of the selected engineer record, so fields the form does
        // not show carry over unchanged. Of the preferences, only ThemeColor and AvatarPath are
        // replaced.
        if (!EnsureLicensedForOperation() || _selectedEngineerRecord is not { } engineer) return;
        if (string.IsNullOrWhiteSpace(EngineerDisplayName)) { StatusMessage = "Enter the engineer's display name."; return; }
        try
        {
            var saved = await _administrationService.SaveEngineerAsync(
                engineer with
                {
                    DisplayName = EngineerDisplayName.Trim(),
                    Role = EngineerRole.Trim(),
                    ProductOwnership = EngineerProduct.Trim(),
                    Preferences = engineer.Preferences with { ThemeColor = EngineerTheme.Trim(), AvatarPath = EngineerAvatarPath ?? string.Empty }
                },
                EngineerUseOrganizationProvider, EngineerProviderProfile, EngineerProviderModel,
                string.IsNullOrWhiteSpace(EngineerProviderApiKey) ? null : EngineerProviderApiKey.Trim());
            // The engineer's own key is cleared after saving, and the reload reselects the saved
            // engineer by id.
            EngineerProviderApiKey = string.Empty;
            await ReloadEngineersAsync(saved.OrganizationId, saved.EngineerId);
            StatusMessage = $"{saved.DisplayName} saved.";
        }
        catch (Exception exception) { StatusMessage = $"Engineer not saved: {exception.Message}"; }
    }

    [RelayCommand]
    private void SelectEngineerAvatar()
    {
        if (_fileDialogService.PickAvatar() is { } source) EngineerAvatarPath = ImportAsset(source, "engineers");
    }

    [RelayCommand]
    private async Task OnboardEngineerAsync()
    {
        if (!EnsureLicensedForOperation() || SelectedOrganization is null) return;
        var organization = SelectedOrganization.Organization;
        // Only a completed wizard leads to a reload. The selection is cleared and the organization
        // reloaded by id, so its updated record is read again.
        if (await _onboardingDialogService.ShowWizardAsync(organization))
        {
            SelectedOrganization = null;
            await ReloadOrganizationsAsync(organization.Id);
            StatusMessage = "The new engineer was onboarded.";
        }
    }

    /// <summary>
    /// A single-use pairing code for one Hammer, shown as the <c>forge-pair:</c> token Hammer reads.
    /// </summary>
    [RelayCommand]
    private async Task GenerateHammerPairingAsync()
    {
        if (!EnsureLicensedForOperation() || SelectedOrganization is null) return;
        try
        {
            // The token expires 24 hours after creation. It carries the organization id, the
            // director id, the Anvil address and the certificate hash.
            HammerPairingCode = await AnvilDeviceEnrollment.CreateHammerPairingTokenAsync(_hammerTrustStore, SelectedOrganization.Organization.Id,
                ReadDirectorId(), HammerAnvilAddress, ReadAnvilCertificateSha256(), DateTimeOffset.UtcNow.AddHours(24));
            StatusMessage = "A single-use Hammer pairing token was generated. It expires in 24 hours.";
        }
        catch (Exception exception) { StatusMessage = $"Hammer pairing token not generated: {exception.Message}"; }
    }

    /// <summary>
    /// A pending Spark and its single-use <c>forge-spark:</c> key file, which Spark setup enrols with.
    /// </summary>
    [RelayCommand]
    private async Task CreateSparkEnrollmentAsync()
    {
        if (!EnsureLicensedForOperation() || SelectedOrganization is null) return;
        if (string.IsNullOrWhiteSpace(SparkName)) { StatusMessage = "Give the Spark a friendly name."; return; }
        try
        {
            // The current Windows account name is passed along with the Spark name, address and
            // certificate hash. The returned key file text is what SaveSparkEnrollmentAsync later
            // writes to disk.
            var (spark, keyFile) = await AnvilDeviceEnrollment.CreateSparkKeyAsync(_sparkRegistry, SelectedOrganization.Organization.Id, SparkName,
                HammerAnvilAddress, ReadAnvilCertificateSha256(), WindowsIdentity.GetCurrent().Name, DateTimeOffset.UtcNow.AddHours(24));
            SparkEnrollmentCode = keyFile;
            SparkName = string.Empty;
            // RefreshSparksAsync would keep the previous selection, so the new Spark is selected
            // explicitly afterwards.
            await RefreshSparksAsync();
            SelectedSpark = Sparks.FirstOrDefault(item => item.SparkId == spark.SparkId);
            StatusMessage = $"Spark {spark.Name} awaits installation. Its single-use key expires in 24 hours.";
        }
        catch (Exception exception) { StatusMessage = $"Spark key not created: {exception.Message}"; }
    }

    [RelayCommand]
    private async Task SaveSparkEnrollmentAsync()
    {
        // The ordinal check is case-sensitive, so only text starting exactly with forge-spark:
        // counts as a key. No license check is made, because the key already exists.
        if (!SparkEnrollmentCode.StartsWith("forge-spark:", StringComparison.Ordinal)) { StatusMessage = "Create a Spark enrollment key first."; return; }
        var dialog = new Microsoft.Win32.SaveFileDialog { Title = "Save Forge Spark Key", FileName = "Spark.forge-spark", Filter = "Forge Spark key (*.forge-spark)|*.forge-spark" };
        if (dialog.ShowDialog() != true) return;
        await File.WriteAllTextAsync(dialog.FileName, SparkEnrollmentCode);
        StatusMessage = "The Spark key file was saved. Choose it in Forge Spark setup on the Spark's machine.";
    }

    [RelayCommand]
    private async Task ApproveSparkAsync()
    {
        if (!EnsureLicensedForOperation() || SelectedSpark is not { } spark) return;
        // A null result means the Spark was not awaiting approval. The list is refreshed either
        // way.
        var approved = await _sparkRegistry.ApproveAsync(spark.SparkId, DateTimeOffset.UtcNow);
        await RefreshSparksAsync();
        StatusMessage = approved is null ? $"{spark.Name} is not awaiting approval." : $"{spark.Name} is approved.";
    }

    /// <summary>
    /// Revoking is not held back by the license: a Spark that is no longer trusted is always cut off.
    /// </summary>
    [RelayCommand]
    private async Task RevokeSparkAsync()
    {
        if (SelectedSpark is not { } spark) return;
        // The revoking user's Windows account name is recorded with the revocation.
        var revoked = await _sparkRegistry.RevokeAsync(spark.SparkId, WindowsIdentity.GetCurrent().Name, DateTimeOffset.UtcNow);
        await RefreshSparksAsync();
        StatusMessage = revoked is null ? $"{spark.Name} was not found." : $"{spark.Name} is revoked; Anvil rejects it from now on.";
    }

    /// <summary>
    /// The address Hammer and Spark reach this Anvil at: this machine's full DNS name and the HTTPS
    /// port of the server's options.
    /// </summary>
    private static string DefaultHammerAnvilAddress()
    {
        var properties = IPGlobalProperties.GetIPGlobalProperties();
        // A machine without a domain uses its bare host name; otherwise host and domain are joined
        // with a dot.
        var host = string.IsNullOrWhiteSpace(properties.DomainName) ? properties.HostName : $"{properties.HostName}.{properties.DomainName}";
        var port = TelraZo.AnvilOptions.Load(new ConfigurationBuilder().AddEnvironmentVariables().Build(), null!).HttpsPort;
        // Port 443 is left out of the address; any other port, such as 8443, is appended after a
        // colon.
        return port == 443 ? $"https://{host}" : $"https://{host}:{port}";
    }
}
