using Forge.AI.Abstractions;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Forge.Operations.Abstractions;

public enum MissionPriority { Critical, High, Normal, Low }
public enum MissionState { Assigned, Acknowledged, InProgress, WaitingOnAlviria, ReviewReady, Completed, Archived }
public enum EngineerUpdateKind { Progress, ClarifyingQuestion }
public enum EngineeringSessionStatus { Active, Completed, Abandoned }
public enum EngineeringFactType
{
    MissionAssigned, MissionAccepted, MissionStarted, MissionWaiting, MissionReviewReady,
    MissionRedirected, MissionCompleted, ReviewApproved, ReviewRejected, KnowledgeUpdated,
    EngineeringDecision, DirectiveRecorded, ProgressReported, ClarificationRequested,
    TimelineUpdated, ProjectMemoryRebuilt
}
public enum EngineeringAttachmentClassification { Internal, Confidential, CustomerData, Public }
/// <summary>
/// A fact counts as current either by its own applicability or by having been projected as a legacy
/// current restriction.
/// </summary>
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
        // Facts that are already current are returned untouched, so their evidence is never
        // rewritten.
        if (fact.Applicability == "current-restriction") return fact;
        // Case-insensitive and anchored at the start after optional whitespace. Matches titles
        // like "Standing operational rule:" or "Never deploy…". "Nevermind" does not match because
        // of \b. A null Title throws.
        bool current = Regex.IsMatch(fact.Title,
            @"(?i)^\s*(?:(?:current|standing|legacy verified) (?:operational )?(?:restriction|rule|invariant)\s*:|never\b|do not\b|must not\b)");
        // Historical applicability wins over a title match. Otherwise a matching title gives
        // "legacy-current-restriction", which IsCurrent accepts, and anything else is marked as
        // needing review.
        string classification = fact.Applicability == "historical"
            ? "legacy-explicit-forge-connect-promotion"
            : current ? "legacy-current-restriction" : "legacy-restriction-review-required";
        // Uppercase hex SHA-256 (64 chars) of the UTF-8 evidence text. It lets the original be
        // checked without carrying its text along. A null Evidence throws.
        string evidenceHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fact.Evidence)));
        // Applicability is left unchanged; only MemoryClassification and Evidence are replaced. A
        // projected fact becomes current only through the "legacy-current-restriction"
        // classification.
        return fact with
        {
            MemoryClassification = classification,
            Evidence = $"Legacy explicit promotion; applicability: {classification}. Original evidence: intelligence/{fact.FactId}; source journal/{fact.SourceEventId}; evidence-text SHA256:{evidenceHash}. Retrieve original evidence explicitly for review; this reference does not resolve applicability."
        };
    }
}
public sealed record CustomerAccount(Guid CustomerId, Guid OrganizationId, string Name, CustomerStatus Status, string Notes);
public sealed record EngineeringProject(Guid ProjectId, Guid OrganizationId, Guid CustomerId, string Name, string Summary, string Owner, bool Active);
public sealed record EngineeringSessionRecord(Guid SessionId, Guid OrganizationId, Guid EngineerId, EngineeringSessionStatus Status, DateTimeOffset StartedAt, DateTimeOffset EndedAt, Guid? MissionId, string Summary);
public sealed record MissionReview(Guid ReviewId, Guid MissionId, ReviewDisposition Disposition, string Feedback, DateTimeOffset ReviewedAt);
/// <summary>
/// With the optional arguments left out, a fact is a canonical current restriction with an
/// "unrecorded" verifier.
/// </summary>
public sealed record VerifiedIntelligenceFact(
    Guid FactId, Guid OrganizationId, Guid EngineerId, IntelligenceCategory Category, string Title,
    string Evidence, Guid SourceEventId, string Confidence, DateTimeOffset LearnedAt,
    string Provenance, string Scope, Guid? ProjectId = null, Guid? ModuleId = null, DateTimeOffset? VerifiedAt = null,
    string Verifier = "unrecorded", string Authority = "canonical-restriction-source",
    string Applicability = "current-restriction", DateTimeOffset? ExpiresOrSupersededAt = null,
    Guid? SupersededByFactId = null, string MemoryClassification = "current-restriction");
public sealed record BillingRecord(Guid BillingId, Guid OrganizationId, Guid CustomerId, string Period, decimal Amount, string Status, string Notes);
public sealed record OperationalMemorySnapshot(
    Guid SnapshotId,
    Guid OrganizationId,
    Guid EngineerId,
    DateTimeOffset BuiltAt,
    IReadOnlyList<EngineeringMissionReminder> CurrentMissions,
    IReadOnlyList<EngineeringJournalEntry> RecentEvents,
    IReadOnlyList<string> OpenQuestions,
    IReadOnlyList<string> PendingDecisions,
    IReadOnlyList<string> KnowledgeSummary);
public sealed record EngineerWorkingSession(
    Guid SessionId,
    Guid OrganizationId,
    Guid EngineerId,
    DateTimeOffset StartedAt,
    DateTimeOffset EndedAt,
    IReadOnlyList<string> SessionDecisions,
    IReadOnlyList<string> OpenQuestions,
    string SessionSummary,
    WorkingSessionState State);
public sealed record DailyBriefing(
    Guid OrganizationId,
    Guid EngineerId,
    string EngineerDisplayName,
    DateTimeOffset AsOf,
    IReadOnlyList<EngineerMission> ActiveMissions,
    IReadOnlyList<EngineeringMissionReminder> Reminders,
    string Summary);
