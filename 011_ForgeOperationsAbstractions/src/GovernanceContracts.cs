/*
 * Defines the records for uploaded engineering attachments and legacy authority reviews, plus a
 * policy that gates missions carrying facts flagged for legacy-restriction review. The policy
 * hashes the rules, mission and facts into a snapshot. A mission passes if none of its facts needs
 * review, or if the newest review for that mission approves that exact snapshot.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace Forge.Operations.Abstractions;

public sealed record EngineeringAttachmentRecord(
    Guid AttachmentId, Guid OrganizationId, Guid EngineerId, Guid? MissionId, string FileName, string ContentType,
    EngineeringAttachmentClassification Classification, long Length, string Sha256, bool PreserveAsProjectArtifact,
    string UploadedBy, DateTimeOffset UploadedAt);

public sealed record UploadEngineeringAttachmentRequest(
    Guid EngineerId, Guid? MissionId, string FileName, string ContentType,
    EngineeringAttachmentClassification Classification, bool PreserveAsProjectArtifact, string ContentBase64);

public sealed record LegacyAuthorityReview(
    Guid ReviewId, Guid EngineerId, Guid MissionId, string SnapshotSha256, string Decision,
    string Rationale, string ReviewedBy, DateTimeOffset ReviewedAt);

public static class LegacyAuthorityPolicy
{
    public static bool NeedsReview(VerifiedIntelligenceFact fact) =>
        fact.MemoryClassification == "legacy-restriction-review-required";
    public static string Snapshot(object rules, EngineerMission mission,
        IReadOnlyList<VerifiedIntelligenceFact> facts)
    {
        // Facts are sorted by FactId before serializing, so the hash does not depend on the order
        // they arrive in, while a change to any serialized value gives a different hash.
        var json = JsonSerializer.Serialize(new { rules, mission, facts = facts.OrderBy(f => f.FactId).ToArray() });
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json))).ToLowerInvariant();
    }
    public static bool Approved(object rules, EngineerMission mission,
        IReadOnlyList<VerifiedIntelligenceFact> facts, IReadOnlyList<LegacyAuthorityReview> reviews)
    {
        if (!facts.Any(NeedsReview)) return true;
        // Only the newest review for this mission counts, so a later rejection overrides an
        // earlier approval.
        var review = reviews.Where(r => r.MissionId == mission.MissionId).OrderByDescending(r => r.ReviewedAt).FirstOrDefault();
        // The approval must match the current snapshot, so any later change to the rules, mission
        // or facts voids it.
        return review is not null &&
               review.Decision == "approve-assignment" &&
               review.SnapshotSha256 == Snapshot(rules, mission, facts);
    }
}
