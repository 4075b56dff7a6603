namespace Forge.OrganizationRegistry.Abstractions;

/// <summary>
/// Operator-configured institutional funding policy for an organization.
/// Scribe never stores payment instruments or automatically initiates payments.
/// </summary>
public sealed record ProviderFundingPolicy(
    decimal CurrentLoad,
    string Currency,
    decimal AutoRechargeThreshold,
    decimal AutoRechargeTarget,
    decimal MonthlyRechargeCap,
    decimal InputCostPerMillionTokens,
    decimal OutputCostPerMillionTokens,
    string BillingPortalUrl,
    DateTimeOffset UpdatedAt);
