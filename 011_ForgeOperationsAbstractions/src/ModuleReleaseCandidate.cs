/*
 * Holds one module release candidate as an immutable record: its ids, status, platform version,
 * commits, changed files, evidence, affected contracts, rollback plan, artifact hashes and
 * timestamps.
 */
using System;
using System.Collections.Generic;

namespace Forge.Operations.Abstractions;

/// <summary>
/// LatestPlatformReviewId is null when omitted, and generated equality compares the lists by
/// reference.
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
