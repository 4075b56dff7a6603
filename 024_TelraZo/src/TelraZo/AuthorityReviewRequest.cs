/*
 * Immutable record with a mission ID, an expected snapshot SHA-256 string, a decision string and
 * an optional rationale.
 */
using System;

namespace TelraZo;

public sealed record AuthorityReviewRequest(
    Guid MissionId,
    string ExpectedSnapshotSha256,
    string Decision,
    string? Rationale);
