/*
 * Immutable records that only carry data for invitations, spark creation, spark enrollment and
 * completed engineering sessions; they hold no logic, so any checks on their values happen where
 * they are used.
 */
using Forge.NodeRegistry.Abstractions;
using Forge.Operations.Abstractions;

namespace TelraZo;

public sealed record CompleteEngineeringSessionResponse(
    EngineeringSessionRecord Session,
    BillingRecord Billing);

/// <summary>
/// Omitting the value gives 30 minutes.
/// </summary>
public sealed record CreateSparkInvitationRequest(int ValidForMinutes = 30);

public sealed record CreateSparkInvitationResponse(
    Guid InvitationId,
    string EnrollmentCode,
    DateTimeOffset ExpiresAt);

/// <summary>
/// ValidForMinutes defaults to 1440, which is 24 hours.
/// </summary>
public sealed record CreateSparkRequest(
    string Name,
    string AnvilUrl,
    int ValidForMinutes = 1440);

public sealed record CreateSparkResponse(
    SparkRegistration Spark,
    string KeyFileName,
    string KeyFileContent,
    DateTimeOffset ExpiresAt);

/// <summary>
/// AdvertisedAddresses may be left out, and it is then null rather than an empty list.
/// </summary>
public sealed record EnrollSparkRequest(
    string EnrollmentCode,
    string Name,
    string Platform,
    string Hostname,
    IReadOnlyList<string> Capabilities,
    IReadOnlyList<string> AllowedWorkingDirectories,
    IReadOnlyList<string>? AdvertisedAddresses = null);

public sealed record EnrollSparkResponse(
    Guid SparkId,
    Guid OrganizationId,
    string Credential,
    SparkEnrollmentState State);
