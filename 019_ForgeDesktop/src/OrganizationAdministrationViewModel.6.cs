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
}
