using System;
using System.Collections.Generic;

namespace Forge.Operations.Abstractions;

/// <summary>
/// Members take integer values in declaration order from zero, so inserting or reordering members
/// changes the numbers of those after them.
/// </summary>
public enum ModuleReleaseStatus
{
    Draft,
    Submitted,
    ValidationPassed,
    ValidationFailed,
    PlatformReviewRequired,
    PlatformCompatible,
    PlatformIncompatible,
    UpdateRequired,
    Released,
    Rejected,
    Superseded,
    RolledBack
}

/// <summary>
/// Record equality compares the list members by reference, not by contents. LatestPlatformReviewId
/// stays null until set, and it must remain last because it has a default.
/// </summary>
public sealed record ModuleReleaseCandidate(
    Guid ReleaseCandidateId,
    Guid OrganizationId,
    Guid ModuleId,
    Guid MissionId,
    Guid ImplementingEngineerId,
    ModuleReleaseStatus Status,
    string PlatformVersion,
    IReadOnlyList<string> Commits,
    IReadOnlyList<string> ChangedFiles,
    IReadOnlyList<string> ValidationEvidence,
    IReadOnlyList<string> AffectedPlatformContracts,
    string RollbackPlan,
    IReadOnlyList<string> ArtifactHashes,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    Guid? LatestPlatformReviewId = null);
