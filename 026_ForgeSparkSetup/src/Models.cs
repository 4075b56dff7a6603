/*
 * Two immutable records with value equality: an enrollment token's fields, and an existing spark's
 * identity.
 */
using System;

namespace Forge.Spark.Setup;

public sealed record SparkEnrollmentToken(
    int Version,
    string AnvilUrl,
    Guid OrganizationId,
    Guid SparkId,
    string FriendlyName,
    string InvitationCode,
    string CertificateSha256,
    DateTimeOffset ExpiresAt);

/// <summary>
/// Its three fields also appear, same names and types, in the enrollment token.
/// </summary>
public sealed record ExistingSparkIdentity(Guid SparkId, Guid OrganizationId, string AnvilUrl);
