using System.Diagnostics;
using Forge.Domain;
using Forge.EngineeringIntelligence.Abstractions;
using Forge.EngineerRegistry.Abstractions;
using Forge.CustomerPortal.Abstractions;
using Forge.Licensing.Contracts;
using Forge.Memory.Abstractions;
using Forge.Messaging.Abstractions;
using Forge.Registries.Sqlite;
using Forge.OrganizationRegistry.Abstractions;
using Forge.Operations.Abstractions;
using Forge.Presence.Abstractions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

// ReSharper disable once CheckNamespace
namespace Forge.Desktop;

public sealed partial class OrganizationAdministrationViewModel : ObservableObject
{
#if false // Repeats the observable state that OrganizationAdministrationViewModel.cs declares; left out of the build.
    [ObservableProperty]
    public partial string AnvilUserEmail { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string AnvilUserRole { get; set; } = "Persona";

    [ObservableProperty]
    public partial bool AnvilUserEnabled { get; set; } = true;

    [ObservableProperty]
    public partial decimal AnvilUserHumanCostRate { get; set; }

    [ObservableProperty]
    public partial string AnvilUserRateCurrency { get; set; } = "USD";

    [ObservableProperty]
    public partial DateTimeOffset? AnvilUserRateEffectiveAt { get; set; }

    [ObservableProperty]
    public partial string UpdateStatus { get; set; } = "Ready to check for Forge Trenches updates.";

    [ObservableProperty]
    public partial string? AvailableUpdateUrl { get; set; }

    [ObservableProperty]
    public partial string SmtpHost { get; set; } = string.Empty;

    [ObservableProperty]
    public partial int SmtpPort { get; set; } = 587;

    [ObservableProperty]
    public partial bool SmtpUseTls { get; set; } = true;

    [ObservableProperty]
    public partial string SmtpUsername { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string SmtpPassword { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string SmtpFromName { get; set; } = "Forge Signal";

    [ObservableProperty]
    public partial string SmtpFromAddress { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool SmtpHasPassword { get; set; }

    [ObservableProperty]
    public partial SentinelOperatingMode SentinelMode { get; set; } = SentinelOperatingMode.Suggest;

    [ObservableProperty]
    public partial string SentinelAlertRecipients { get; set; } = string.Empty;

    [ObservableProperty]
    public partial SentinelConfiguration? SentinelConfiguration { get; set; }

    [RelayCommand]
    private async Task RefreshEngineerListAsync() =>
        await ReloadEngineersAsync(SelectedOrganization?.Organization.Id, SelectedEngineer?.Id);

#endif
    partial void OnSelectedOrganizationChanged(OrganizationAdministrationRecord? value)
    {
        // Deselecting keeps the last organization's values in the form. Only a real selection
        // overwrites them.
        if (value is null) return;
        _selectedRecord = value;
        OrganizationName = value.Organization.Name;
        ShortName = value.Organization.ShortName;
        Accent = value.Organization.Accent;
        LogoPath = value.Organization.LogoPath;
        ProviderProfile = value.Configuration.ProviderProfile;
        Model = value.Configuration.Model;
        // The stored key is never shown. A blank field here only reflects whether a credential
        // exists, through CredentialStatus.
        ApiKey = string.Empty;
        CredentialStatus = value.HasCredential ? "CONFIGURED IN ANVIL CERTIFICATE VAULT" : "NOT CONFIGURED";
        RelayConfiguration = value.Configuration.RelayConfiguration;
        MaximumWorkingMemoryTokens = value.Configuration.MaximumWorkingMemoryTokens;
        RecentFacts = value.Configuration.RecentFacts;
        RecentHistoryItems = value.Configuration.RecentHistoryItems;
        RecentEngineeringEvents = value.Configuration.RecentEngineeringEvents;
        RecentDecisions = value.Configuration.RecentDecisions;
        DefaultRulesOfEngagementTemplate = value.Configuration.DefaultRulesOfEngagementTemplate;
        ProjectMemoryPolicy = value.Configuration.ProjectMemoryPolicy;
        // Older configurations may lack funding data, so the defaults for the provider fill the
        // funding fields.
        var funding = value.Configuration.ProviderFunding ?? DefaultFunding(value.Configuration.ProviderProfile);
        ProviderCurrentLoad = funding.CurrentLoad;
        ProviderCurrency = funding.Currency;
        ProviderRechargeThreshold = funding.AutoRechargeThreshold;
        ProviderRechargeTarget = funding.AutoRechargeTarget;
        ProviderMonthlyRechargeCap = funding.MonthlyRechargeCap;
        ProviderInputCostPerMillionTokens = funding.InputCostPerMillionTokens;
        ProviderOutputCostPerMillionTokens = funding.OutputCostPerMillionTokens;
        ProviderBillingPortalUrl = funding.BillingPortalUrl;
        ProviderFundingUpdatedDisplay = FormatLocalTime(funding.UpdatedAt);
        // These loads are started without awaiting, so they run after the form fields are set and
        // their failures are not observed here.
        _ = ReloadEngineersAsync(value.Organization.Id);
        _ = RefreshSparksAsync();
        _ = RefreshTrustedHammersAsync();
        _ = RefreshBusinessRecordsAsync();
    }

    partial void OnSelectedEngineerChanged(EngineerProfile? value)
    {
        if (value is null) return;
        _selectedEngineerRecord = value;
        EngineerDisplayName = value.DisplayName;
        EngineerRole = value.Role;
        EngineerProduct = value.ProductOwnership;
        EngineerTheme = value.Preferences.ThemeColor;
        EngineerAvatarPath = value.Preferences.AvatarPath;
        var reasoning = value.Preferences.Reasoning;
        // A null reasoning block means the engineer uses the organization provider. The shown
        // profile and model then fall back to the organization's values, and then to fixed
        // defaults.
        EngineerUseOrganizationProvider = reasoning is null;
        EngineerProviderProfile = reasoning?.ProviderProfile ?? _selectedRecord?.Configuration.ProviderProfile ?? "OpenAI";
        EngineerProviderModel = reasoning?.Model ?? _selectedRecord?.Configuration.Model ?? "gpt-5.6";
        EngineerProviderApiKey = string.Empty;
        EngineerProviderCredentialStatus = reasoning is null
            ? "USES ORGANIZATION DEFAULT — EXISTING ORGANIZATION CREDENTIAL IS UNCHANGED"
            : "ENGINEER OVERRIDE CONFIGURED — " + reasoning.ProviderProfile +
              " CREDENTIAL PRESERVED WHEN API KEY IS BLANK";
    }

    /// <summary>
    /// Toggling archived visibility reloads the list, keeping the current organization and engineer
    /// selection.
    /// </summary>
    partial void OnShowArchivedEngineersChanged(bool value) =>
        RefreshEngineerListCommand.Execute(null);

    partial void OnProviderProfileChanged(string value)
    {
        // The model is replaced only when it is blank or belongs to the other provider, so a
        // custom model for the chosen provider is kept.
        if (string.Equals(value, "Anthropic", StringComparison.OrdinalIgnoreCase) &&
            (string.IsNullOrWhiteSpace(Model) || Model.StartsWith("gpt-", StringComparison.OrdinalIgnoreCase)))
        {
            Model = "claude-sonnet-5";
        }
        else if (string.Equals(value, "OpenAI", StringComparison.OrdinalIgnoreCase) &&
                 (string.IsNullOrWhiteSpace(Model) || Model.StartsWith("claude-", StringComparison.OrdinalIgnoreCase)))
        {
            Model = "gpt-5.6";
        }

        // The billing URL follows the same rule, and a custom portal URL that names neither
        // provider survives a profile switch.
        if (string.Equals(value, "OpenAI", StringComparison.OrdinalIgnoreCase) &&
            (string.IsNullOrWhiteSpace(ProviderBillingPortalUrl) ||
             ProviderBillingPortalUrl.Contains("anthropic", StringComparison.OrdinalIgnoreCase)))
            ProviderBillingPortalUrl = "https://platform.openai.com/settings/organization/billing/overview";
        else if (string.Equals(value, "Anthropic", StringComparison.OrdinalIgnoreCase) &&
                 (string.IsNullOrWhiteSpace(ProviderBillingPortalUrl) ||
                  ProviderBillingPortalUrl.Contains("openai.com", StringComparison.OrdinalIgnoreCase)))
            ProviderBillingPortalUrl = "https://console.anthropic.com/settings/billing";
    }

    partial void OnEngineerProviderProfileChanged(string value)
    {
        if (string.Equals(value, "Anthropic", StringComparison.OrdinalIgnoreCase) &&
            (string.IsNullOrWhiteSpace(EngineerProviderModel) ||
             EngineerProviderModel.StartsWith("gpt-", StringComparison.OrdinalIgnoreCase)))
            EngineerProviderModel = "claude-sonnet-5";
        else if (string.Equals(value, "OpenAI", StringComparison.OrdinalIgnoreCase) &&
                 (string.IsNullOrWhiteSpace(EngineerProviderModel) ||
                  EngineerProviderModel.StartsWith("claude-", StringComparison.OrdinalIgnoreCase)))
            EngineerProviderModel = "gpt-5.6";
        // The endpoint is computed from the profile and has no backing field, so a profile change
        // must raise its notification here or bound views keep showing the old endpoint.
        OnPropertyChanged(nameof(EngineerProviderEndpoint));
    }

    partial void OnSelectedCustomerChanged(CustomerAccount? value)
    {
        CustomerName = value?.Name ?? string.Empty;
        CustomerBillingEmail = value?.BillingEmail ?? string.Empty;
        CustomerPortalEnabled = value?.CustomerPortalEnabled ?? false;
    }

    partial void OnSelectedProjectChanged(EngineeringProject? value)
    {
        ProjectName = value?.Name ?? string.Empty;
        ProjectDescription = value?.Description ?? string.Empty;
        // The customer is looked up in the loaded list, so a project whose customer is not loaded
        // shows no customer.
        ProjectCustomer = value?.CustomerId is { } id
            ? Customers.FirstOrDefault(customer => customer.CustomerId == id)
            : null;
        ProjectBillingModel = value?.BillingModel ?? ProjectBillingModel.TimeAndMaterials;
        ProjectHourlyRate = value?.HourlyRate ?? 0m;
        ProjectFixedFee = value?.FixedFee ?? 0m;
        ProjectCurrency = value?.Currency ?? "USD";
        ProjectDevelopmentUrl = value?.DevelopmentUrl ?? string.Empty;
        ProjectProductionUrl = value?.ProductionUrl ?? string.Empty;
    }

    partial void OnSelectedAnvilUserChanged(AnvilUserAccount? value) =>
        _ = LoadSelectedAnvilUserAsync(value);
#if false // Another variant of commands that OrganizationAdministrationViewModel.Initialization.cs holds, built on names that exist nowhere; left out of the build.

    [RelayCommand]
    private async Task ArchiveEngineerAsync()
    {
        if (SelectedEngineer is not { } engineer ||
            SelectedOrganization is not { } record)
        {
            StatusMessage = "Select an engineer before archiving.";
            return;
        }
        var archived = new EngineerProfileRevision(
            engineer.DisplayName,
            engineer.Role,
            engineer.ProductId,
            engineer.ProductOwnership,
            engineer.Preferences,
            engineer.ActiveProjectIds,
            engineer.Status) { Archived = true };
        var operation = new EngineeringOperation("Archive Engineer");
        try
        {
            await record.Domain.EngineerRegistry.UpdateAsync(engineer.Id,
                archived, operation);
            _operationLog.Record(operation);
            StatusMessage = "Archived " + engineer.DisplayName + ".";
            // The archived list is switched on before the reload so the engineer just archived is
            // still visible and can be reselected by id.
            ShowArchivedEngineers = true;
            await ReloadEngineersAsync(record.Organization.Id, engineer.Id);
        }
        catch (EngineerRegistryException exception)
            when (exception.Code == EngineerRegistryFailureCode.ArchiveBlocked)
        {
            // An ArchiveBlocked failure for the sentinel engineer gets a fixed message naming the
            // routes to move, and other engineers show the registry's own message. Every other
            // failure falls to the general handler below.
            StatusMessage = IsSentinel(engineer)
                ? "SENTINEL cannot be archived while it is selected as a provider route from security rules, remediation authority, or System Chief settings. Move those routes to another engineer first."
                : exception.Message;
        }
        catch (Exception exception)
        {
            StatusMessage = "Could not archive engineer: " + exception.Message;
        }
        // The save request fires even after a failure, so the stored state is written whether or
        // not the registry update succeeded.
        SaveStateRequested?.Invoke();
    }

    [RelayCommand]
    private async Task RestoreEngineerAsync()
    {
        if (SelectedEngineer is not { } engineer ||
            SelectedOrganization is not { } record ||
            !engineer.Archived)
        {
            StatusMessage = "Select an archived engineer before restoring.";
            return;
        }
        var restored = new EngineerProfileRevision(
            engineer.DisplayName,
            engineer.Role,
            engineer.ProductId,
            engineer.ProductOwnership,
            engineer.Preferences,
            engineer.ActiveProjectIds,
            engineer.Status,
            false);
        var operation = new EngineeringOperation("Restore Engineer");
        try
        {
            await record.Domain.EngineerRegistry.UpdateAsync(engineer.Id,
                restored, operation);
            _operationLog.Record(operation);
            StatusMessage = "Restored " + engineer.DisplayName + ".";
            await ReloadEngineersAsync(record.Organization.Id, engineer.Id);
        }
        catch (Exception exception)
        {
            StatusMessage = "Could not restore engineer: " + exception.Message;
        }
        SaveStateRequested?.Invoke();
    }

    [RelayCommand]
    private async Task SaveSentinelAsync()
    {
        if (SelectedOrganization is not { } record) return;
        var recipients = SentinelAlertRecipients
            .Split([',', ';', '\n', '\r'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        // Only the mode and recipients come from the screen. Every other setting is carried over
        // from the last loaded configuration, or from the service default when none was loaded
        // yet.
        var previous = SentinelConfiguration ?? record.Domain.SentinelService.DefaultConfiguration();
        var configuration = new SentinelConfiguration(
            SentinelMode,
            recipients,
            previous.InvestigatorHasFullReadAccess,
            previous.AutomaticFallbackEnabled,
            previous.AutomaticFallbackRoutingTimeoutMilliseconds,
            previous.AutomaticFallbackRoutingRetryCount,
            previous.RuleDefinitions,
            previous.RemediationAuthority,
            null,
            previous.LastSecurityAssessment,
            previous.LastSecurityAssessmentPassed,
            previous.LastMultiWaveSimulationUtc,
            previous.LastMultiWaveSimulationPassed,
            TrenchSession.LicenseContextId,
            1,
            previous.AIUseApproval,
            previous.BadActorRegister,
            previous.RuleReviewRegister,
            previous.EvidencePreservation,
            previous.SecurityPostureSnapshots);
        var operation = new EngineeringOperation("Update Sentinel");
        // No try/catch wraps this save, so a failure here leaves the cached configuration and
        // status text unchanged and the exception escapes the command.
        await record.Domain.SentinelService.SetConfigurationAsync(configuration, operation);
        // Annotations are cleared under the same operation right after the new configuration is
        // stored, and before the operation is logged.
        FreeFallOptimization.ClearAnnotations(record.Domain.MessageService, operation);
        _operationLog.Record(operation);
        // The cached configuration is replaced only after the service accepted it, so the next
        // save builds on what was actually stored.
        SentinelConfiguration = configuration;
        StatusMessage = "Sentinel security settings saved.";
        SaveStateRequested?.Invoke();
    }

    [RelayCommand]
    private async Task CheckForUpdatesAsync()
    {
        // The flag is cleared before the request so a stale "update available" state never
        // survives a check that fails.
        HasAvailableUpdate = false;
        UpdateStatus = "Checking GitHub releases...";
        try
        {
            var latest = await _updateService.LatestPublishedInstallerAsync();
            // The download URL is kept even when the release is not newer. The download command
            // relies only on the URL, not on HasAvailableUpdate.
            AvailableUpdateUrl = latest.BrowserDownloadUrl;
            HasAvailableUpdate = TrenchUpdateService.IsNewer(
                latest.VersionText,
                _updateService.CurrentVersion());
            UpdateStatus = HasAvailableUpdate
                ? $"Update {latest.VersionText} is available."
                : "Forge Trenches is current with the latest published release.";
        }
        catch (Exception exception)
        {
            // A failed check clears the URL, so the download command does nothing until a check
            // succeeds.
            AvailableUpdateUrl = null;
            UpdateStatus = "Could not check for updates: " + exception.Message;
        }
    }

    [RelayCommand]
    private void DownloadAvailableUpdate()
    {
        if (string.IsNullOrWhiteSpace(AvailableUpdateUrl)) return;
        // UseShellExecute hands the URL to the system's default handler, because a URL cannot be
        // started as an executable.
        Process.Start(new ProcessStartInfo(AvailableUpdateUrl) { UseShellExecute = true });
    }

    [RelayCommand]
    private void NewAnvilUser()
    {
        // Clearing the selection makes the next save register a new account instead of updating
        // one.
        SelectedAnvilUser = null;
        AnvilUserEmail = string.Empty;
        AnvilUserRole = AnvilUserAccount.OperatorRole;
        AnvilUserEnabled = true;
        AnvilUserHumanCostRate = 0m;
        AnvilUserRateCurrency = "USD";
        AnvilUserRateEffectiveAt = null;
        StatusMessage = "Ready to register a new platform user.";
    }

    [RelayCommand]
    private async Task SaveAnvilUserAsync()
    {
        try
        {
            // A selected user is updated in place with its existing id. With no selection a new id
            // is generated and the current session user is recorded as the registering user.
            var account = SelectedAnvilUser is not null
                ? await _anvilUserCatalog.UpdateAsync(
                    SelectedAnvilUser.UserId,
                    AnvilUserEmail,
                    AnvilUserRole,
                    AnvilUserEnabled,
                    default,
                    AnvilUserHumanCostRate,
                    AnvilUserRateCurrency)
                : await _anvilUserCatalog.RegisterAsync(
                    Guid.NewGuid(),
                    AnvilUserEmail,
                    AnvilUserRole,
                    null,
                    AnvilUserEnabled,
                    TrenchSession.CurrentAnvilUser?.UserId,
                    AnvilUserHumanCostRate,
                    AnvilUserRateCurrency);
            // The list is reloaded before reselecting, so the selection points at the refreshed
            // account instance and not at the stale one.
            AnvilUsers = await _anvilUserCatalog.ListAsync();
            // When the edited account is the signed-in user, the session user is rebuilt from the
            // saved account so role and enabled changes take effect in this session.
            if (TrenchSession.CurrentPrincipal is not null &&
                TrenchSession.CurrentAnvilUser?.UserId == account.UserId)
                TrenchSession.CurrentAnvilUser = TrenchSession.CurrentPrincipal.RefreshUser(account);
            SelectedAnvilUser = AnvilUsers.FirstOrDefault(user => user.UserId == account.UserId);
            // These derived properties are raised by hand because they depend on the account and
            // not on a generated property setter.
            OnPropertyChanged(nameof(AnvilUserCanReadPlatformFinancials));
            OnPropertyChanged(nameof(AnvilUserCostRateText));
            OnPropertyChanged(nameof(AnvilUserCostSourceText));
            OnPropertyChanged(nameof(SelectedAnvilUserSummary));
            StatusMessage = "Saved platform user " + account.Email + " as " + account.Role + ".";
            SaveStateRequested?.Invoke();
        }
        catch (Exception exception)
        {
            StatusMessage = "Could not save platform user: " + exception.Message;
        }
    }
#endif
}
