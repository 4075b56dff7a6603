/*
 * Records one platform compatibility review as an immutable record, linking a reviewer, the
 * reviewed commit, the platform version and a disposition to a release candidate id.
 */
using System;
using System.Collections.Generic;

namespace Forge.Operations.Abstractions;

/// <summary>
/// The lists compare by reference under generated equality.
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
