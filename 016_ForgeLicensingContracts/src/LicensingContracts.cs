/*
 * Plain enums and immutable records hold the data exchanged for license checkout, status checks
 * and recovery. Recovery takes two request/response pairs: the first is keyed by instance ID
 * alone, and the second adds a verification code and returns the license with an instance
 * credential.
 */
using System;

namespace Forge.Licensing.Contracts;

public enum AnvilLicenseStatus
{
    /// <summary>
    /// Grace is value 0, so an unset status reads as Grace.
    /// </summary>
    Grace,
    Active,
    Expired,
    Canceled,
    Comped,
    Locked,
    /// <summary>
    /// This alias shares Grace's value 0, so the two names compare equal and formatting 0 may print
    /// either one.
    /// </summary>
    EvaluationGrace = Grace
}

public enum LicenseBillingInterval
{
    /// <summary>
    /// None is 0, the default for an unset interval.
    /// </summary>
    None,
    Monthly,
    Annual
}

public sealed record CreateCheckoutSessionRequest(Guid AnvilInstanceId, string InstanceCredential, LicenseBillingInterval BillingInterval, string? CustomerEmail = null);

public sealed record CreateCheckoutSessionResponse(string CheckoutUrl);

public sealed record AnvilLicenseStatusResponse(AnvilLicense License, bool OperationAllowed, int GraceDaysRemaining, string Message);

public sealed record RequestLicenseRecoveryRequest(Guid AnvilInstanceId);

public sealed record RequestLicenseRecoveryResponse(string Message, string? MaskedEmail = null);

public sealed record CompleteLicenseRecoveryRequest(Guid AnvilInstanceId, string VerificationCode);

/// <summary>
/// Response for a successful license recovery contains the license and the instance credential.
/// </summary>
public sealed record CompleteLicenseRecoveryResponse(AnvilLicense License, string InstanceCredential);
