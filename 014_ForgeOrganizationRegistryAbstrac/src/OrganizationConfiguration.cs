namespace Forge.OrganizationRegistry.Abstractions;

/// <summary>
/// Operator-managed Scribe configuration for a specific organization.
/// </summary>
public sealed record OrganizationConfiguration(
    Guid OrganizationId,
    string ProviderProfile,
    string Model,
    string SecretReference,
    string RelayConfiguration,
    int MaximumWorkingMemoryTokens,
    int RecentFacts,
    int RecentHistoryItems,
    int RecentEngineeringEvents,
    int RecentDecisions,
    string DefaultRulesOfEngagementTemplate,
    string ProjectMemoryPolicy,
    int Revision,
    ProviderFundingPolicy ProviderFunding = null!);
