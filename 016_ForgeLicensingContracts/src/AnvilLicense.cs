using System;
using System.Linq;

namespace Forge.Licensing.Contracts;

/// <summary>
/// The per-instance license record.
/// </summary>
public sealed record AnvilLicense(
    Guid AnvilInstanceId,
    string OrganizationName,
    string DeploymentMode,
    AnvilLicenseStatus Status,
    LicenseBillingInterval BillingInterval,
    DateTimeOffset GraceStartedUtc,
    DateTimeOffset GraceExpiresUtc,
    DateTimeOffset? ActivatedUtc,
    DateTimeOffset? ExpiresUtc,
    string? StripeCustomerId,
    string? StripeSubscriptionId,
    string? CouponCode,
    DateTimeOffset LastValidatedUtc)
{
    /// <summary>
    /// True while the license is active or comped and still within its period,
    /// or while the instance is in its grace period and that period has not passed.
    /// </summary>
    public bool AllowsOperation(DateTimeOffset now) =>
        Status is AnvilLicenseStatus.Active or AnvilLicenseStatus.Comped
        && (ExpiresUtc is null || now < ExpiresUtc.Value)
        || Status == AnvilLicenseStatus.Grace && now < GraceExpiresUtc;

    /// <summary>
    /// Whole days remaining in the grace period; 0 once it has passed and
    /// for any status other than Grace.
    /// </summary>
    public int GraceDaysRemaining(DateTimeOffset now) =>
        Status == AnvilLicenseStatus.Grace
            ? Math.Max(0, (int)Math.Ceiling((GraceExpiresUtc - now).TotalDays))
            : 0;
}
