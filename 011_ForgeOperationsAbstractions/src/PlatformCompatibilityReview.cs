using System;
using System.Collections.Generic;

namespace Forge.Operations.Abstractions;

/// <summary>
/// Values follow declaration order, so Approved is zero and is also the default of an unset
/// disposition.
/// </summary>
public enum PlatformReviewDisposition
{
    Approved,
    UpdateRequired,
    Rejected
}

/// <summary>
/// Equality compares the list members by reference.
/// </summary>
public sealed record PlatformCompatibilityReview(
    Guid ReviewId,
    Guid OrganizationId,
    Guid ReleaseCandidateId,
    Guid ReviewerEngineerId,
    string ReviewedCommit,
    string PlatformVersion,
    PlatformReviewDisposition Disposition,
    IReadOnlyList<string> ContractsReviewed,
    IReadOnlyList<string> ValidationEvidence,
    IReadOnlyList<string> Findings,
    string Summary,
    string ReviewedBy,
    DateTimeOffset ReviewedAt);
