/*
 * Defines the enums and records for missions, sessions, facts and projects, along with a policy
 * that decides whether an intelligence fact counts as a current restriction. Many enum members are
 * aliases that share a value with an earlier name. ProjectLegacyPromotion reclassifies an older
 * fact and replaces its evidence with a reference plus a SHA-256 hash. IsCurrent then recognizes
 * that classification.
 */
using Forge.AI.Abstractions;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Forge.Operations.Abstractions;

/// <summary>
/// Standard is the same value as Normal.
/// </summary>
public enum MissionPriority { Critical, High, Normal, Low, Standard = Normal }
public enum MissionState
{
    /// <summary>
    /// Each alias repeats the preceding value, and the next new name continues from it. That gives
    /// Queued 0, Planned 1, InProgress 2, Blocked 3, InReview 4, Done 5 and Cancelled 6. Since
    /// aliases share values, the enum's name for a value may not be the name the caller used.
    /// </summary>
    Queued, Assigned = Queued, Created = Queued,
    Planned, Acknowledged = Planned, Accepted = Planned, PacketAssigned = Planned, Planning = Planned,
    InProgress, Active = InProgress, MissionActive = InProgress, Executing = InProgress,
    Blocked, WaitingOnAlviria = Blocked, WaitingOnDirector = Blocked,
    InReview, ReviewReady = InReview, ReadyForReview = InReview, Review = InReview, Verifying = InReview, ApprovalPending = InReview,
    Done, Completed = Done,
    Cancelled, Archived = Cancelled
}
public enum EngineerUpdateKind { Progress, Blocker, ProgressReport = Progress, ClarifyingQuestion = Blocker, Question = Blocker }
public enum EngineeringSessionStatus { Active, Completed, Abandoned, Open = Active, Cancelled = Abandoned }
public enum EngineeringFactType
{
    MissionCreated, MissionPlanned, MissionStarted, Block, ReviewRequest,
    /// <summary>
    /// Decision follows the alias VerifiedKnowledge, so it takes Knowledge + 1 and does not collide
    /// with any earlier member.
    /// </summary>
    MissionRedirected, Completion, Approval, ReviewRejected, Knowledge, VerifiedKnowledge = Knowledge,
    Decision, DirectiveRecorded, Progress, ClarificationRequested,
    TimelineUpdated, ProjectMemoryRebuilt,
    Convention, Failure, Lesson, Recommendation, Resolution, LegacyAuthorityRestriction,
    Dependency, ReviewOutcome, MissionStateChange
}
public enum EngineeringAttachmentClassification { Internal, Confidential, CustomerData, Public }
public static class RestrictionApplicabilityPolicy
{
    // Do not remove transitional access until every current-restriction reader uses this policy.
    public static bool IsCurrent(VerifiedIntelligenceFact fact) =>
        fact.Applicability == "current-restriction" || fact.MemoryClassification == "legacy-current-restriction";

    /// <summary>
    /// One-time legacy projection keeps the source row and its hash without making titles or scanner output authority.
    /// </summary>
    public static VerifiedIntelligenceFact ProjectLegacyPromotion(VerifiedIntelligenceFact fact)
    {
        // Facts already marked current-restriction are returned unchanged, with no hash and no new
        // classification.
        if (fact.Applicability == "current-restriction") return fact;
        // Matches case-insensitively at the start of the title, after optional whitespace. For
        // example, "Never deploy on Fridays" and "Standing rule: ..." match, but "Rule: ..." does
        // not.
        bool current = Regex.IsMatch(fact.Title,
            @"(?i)^\s*(?:(?:current|standing|legacy verified) (?:operational )?(?:restriction|rule|invariant)\s*:|never\b|do not\b|must not\b)");
        // A historical applicability wins over the title regex, so even a "Never ..." title is
        // classified as an explicit promotion.
        string classification = fact.Applicability == "historical"
            ? "legacy-explicit-forge-connect-promotion"
            : current ? "legacy-current-restriction" : "legacy-restriction-review-required";
        // Hashes the UTF-8 bytes of the original evidence to uppercase hex, so the replaced text
        // can still be checked against a retrieved original.
        string evidenceHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fact.Evidence)));
        // The with-expression copies the fact and replaces only MemoryClassification and Evidence.
        // Applicability itself stays as it was.
        return fact with
        {
            MemoryClassification = classification,
            Evidence = $"Legacy explicit promotion; applicability: {classification}. Original evidence: intelligence/{fact.FactId}; source journal/{fact.SourceEventId}; evidence-text SHA256:{evidenceHash}. Retrieve original evidence explicitly for review; this reference does not resolve applicability."
        };
    }
}
public sealed record EngineeringProject(Guid ProjectId, Guid OrganizationId, Guid? CustomerId, string Name, string Description, ProjectBillingModel BillingModel, decimal HourlyRate, decimal FixedFee, string Currency, bool Active, DateTimeOffset CreatedAt, DateTimeOffset UpdatedAt, string? DevelopmentUrl = null, string? ProductionUrl = null);
public sealed record EngineeringSessionRecord(Guid SessionId, Guid OrganizationId, Guid EngineerId, Guid CheckoutId, Guid EngineeringDirectorId, Guid ClientId, Guid? CustomerId, Guid? ProjectId, EngineeringSessionStatus Status, DateTimeOffset StartedAt, DateTimeOffset? EndedAt, int HumanMinutes, int AiInputTokens, int AiOutputTokens, decimal AiCost, bool Billable, string? Notes = null);
