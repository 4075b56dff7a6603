using System.IO.Compression;
using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Forge.AI.OpenAI;
using Forge.Domain;
using Forge.EngineeringIntelligence.Abstractions;
using Forge.Memory.Abstractions;
using Forge.NodeRegistry.Abstractions;
using Forge.OrganizationRegistry.Abstractions;
using Forge.Workspace.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using System.Net.Http;
using System.Windows;

namespace Forge.Desktop;

public sealed partial class OrganizationAdministrationViewModel : ObservableObject
{
    /// <summary>
#if false // Repeats the observable state that OrganizationAdministrationViewModel.cs declares; left out of the build.
    /// Source-generated partial properties raise change notifications on set, so bindings update
    /// without handwritten setters.
    /// </summary>
    [ObservableProperty]
    public partial string ApiKey { get; set; }

    [ObservableProperty]
    public partial string CredentialStatus { get; set; }

    [ObservableProperty]
    public partial string RelayConfiguration { get; set; }

    /// <summary>
    /// Token budget for working memory; the Recent counts below set how many items of each kind are
    /// included by default.
    /// </summary>
    [ObservableProperty]
    public partial int MaximumWorkingMemoryTokens { get; set; }
    [ObservableProperty]
    public partial int RecentFacts { get; set; }
    [ObservableProperty]
    public partial int RecentHistoryItems { get; set; }
    [ObservableProperty]
    public partial int RecentEngineeringEvents { get; set; }
    [ObservableProperty]
    public partial int RecentDecisions { get; set; }
    [ObservableProperty]
    public partial string DefaultRulesOfEngagementTemplate { get; set; }
    [ObservableProperty]
    public partial string ProjectMemoryPolicy { get; set; }
    [ObservableProperty]
    public partial decimal ProviderCurrentLoad { get; set; }
    [ObservableProperty]
    public partial string ProviderCurrency { get; set; }
    [ObservableProperty]
    public partial decimal ProviderRechargeThreshold { get; set; }
    [ObservableProperty]
    public partial decimal ProviderRechargeTarget { get; set; }
    [ObservableProperty]
    public partial decimal ProviderMonthlyRechargeCap { get; set; }
    [ObservableProperty]
    public partial decimal ProviderInputCostPerMillionTokens { get; set; }
    [ObservableProperty]
    public partial decimal ProviderOutputCostPerMillionTokens { get; set; }
    [ObservableProperty]
    public partial string ProviderBillingPortalUrl { get; set; }
    [ObservableProperty]
    public partial string ProviderFundingUpdatedDisplay { get; set; }
    [ObservableProperty]
    public partial string EngineerDisplayName { get; set; }
    [ObservableProperty]
    public partial string EngineerRole { get; set; }
    [ObservableProperty]
    public partial string EngineerProduct { get; set; }
    [ObservableProperty]
    public partial string EngineerTheme { get; set; }
    [ObservableProperty]
    public partial string? EngineerAvatarPath { get; set; }
    /// <summary>
    /// The engineer's own provider profile, model and key sit alongside this flag; the flag chooses
    /// between them and the organization credentials.
    /// </summary>
    [ObservableProperty]
    public partial bool EngineerUseOrganizationProvider { get; set; }
    [ObservableProperty]
    public partial string EngineerProviderProfile { get; set; }
    /// <summary>
    /// The endpoint is computed from the profile and has no backing field, so a profile change must
    /// raise its notification here or bound views keep showing the old endpoint.
    /// </summary>
    partial void OnEngineerProviderProfileChanged(string value) => OnPropertyChanged(nameof(EngineerProviderEndpoint));
    [ObservableProperty]
    public partial string EngineerProviderModel { get; set; }
    [ObservableProperty]
    public partial string EngineerProviderApiKey { get; set; }
    [ObservableProperty]
    public partial string EngineerProviderCredentialStatus { get; set; }
#endif
    /// <summary>
    /// Read-only and never stored; it always reflects the default endpoint of the current profile,
    /// so there is nothing separate to keep in sync.
    /// </summary>
    public string EngineerProviderEndpoint => ForgeAiEndpointProfiles.DefaultEndpoint(EngineerProviderProfile);
#if false // Repeats the observable state that OrganizationAdministrationViewModel.cs declares; left out of the build.

    [ObservableProperty]
    public partial string StatusMessage { get; set; }

    [ObservableProperty]
    public partial bool IsBusy { get; set; }

    /// <summary>
    /// Nullable because no node may be selected; readers must handle null.
    /// </summary>
    [ObservableProperty]
    public partial Forge.NodeRegistry.Abstractions.SparkRegistration? SelectedSpark { get; set; }

    [ObservableProperty]
    public partial string SparkName { get; set; }

    [ObservableProperty]
    public partial string SparkEnrollmentCode { get; set; }
#endif
}
