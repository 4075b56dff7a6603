/*
 * Declares only the contracts of the engineer operations layer, with no implementation.
 * IEngineeringOperationsService is the workflow surface: readying an engineer, sending directives,
 * moving missions through review, recording updates and knowledge, and rebuilding memory.
 * IEngineerKernel extends it with conversation-aware directive calls. The other interfaces are
 * separate persistence and builder contracts for journals, timelines, missions, modules,
 * intelligence facts, platform records and workbooks. IProjectMemoryBuilder,
 * IOperationalMemoryStore and RebuildProjectMemoryAsync all work with the same
 * OperationalMemorySnapshot type.
 */
using Forge.AI.Abstractions;

namespace Forge.Operations.Abstractions;

/// <summary>
/// Any implementation must also supply every IEngineeringOperationsService member. The two added
/// methods take the caller's current conversation lines, which the base DirectAsync does not.
/// </summary>
public interface IEngineerKernel : IEngineeringOperationsService
{
    /// <summary>direct-with-conversation: record exchange and return response for immediate interpretation.</summary>
    Task<DirectiveExchange> DirectWithConversationAsync(
        Guid organizationId,
        Guid engineerId,
        string engineerDisplayName,
        string content,
        IReadOnlyList<string> currentConversation,
        Guid? missionId = null,
        CancellationToken cancellationToken = default);

    /// <summary>Continue an engineer's runtime work after system execution results return to them.</summary>
    Task<DirectiveExchange> ContinueAfterExecutionAsync(
        Guid organizationId,
        Guid engineerId,
        string engineerDisplayName,
        string executionResults,
        IReadOnlyList<string> currentConversation,
        Guid? missionId = null,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Operational memory snapshot accessor — returns current and history snapshots for the engineer.
/// </summary>
public interface IOperationalMemoryStore
{
    /// <summary>
    /// Null until a first snapshot has been saved for the engineer.
    /// </summary>
    Task<OperationalMemorySnapshot?> GetCurrentAsync(Guid engineerId, CancellationToken cancellationToken = default);
    /// <summary>
    /// The limit defaults to 100. The contract fixes no ordering for the returned snapshots.
    /// </summary>
    Task<IReadOnlyList<OperationalMemorySnapshot>> GetHistoryAsync(Guid engineerId, int limit = 100, CancellationToken cancellationToken = default);
    /// <summary>
    /// No engineer id is passed here, so whatever keys the saved snapshot must come from inside the
    /// snapshot itself.
    /// </summary>
    Task SaveSnapshotAsync(OperationalMemorySnapshot snapshot, CancellationToken cancellationToken = default);
}

/// <summary>
/// Builds the deterministic OperationalMemorySnapshot from the engineer's journal, missions, and session state.
/// </summary>
public interface IProjectMemoryBuilder
{
    /// <summary>
    /// Unlike GetCurrentAsync, this returns a non-nullable snapshot, so a build must produce one
    /// even for an engineer with no history. It also needs the organization id, which the memory
    /// store does not.
    /// </summary>
    Task<OperationalMemorySnapshot> BuildAsync(Guid organizationId, Guid engineerId, CancellationToken cancellationToken = default);
}

public interface IWorkingMemoryBuilder
{
    /// <summary>
    /// Both missionId and budget may be null. The package type and the budget come from
    /// Forge.AI.Abstractions, not this namespace.
    /// </summary>
    Task<Forge.AI.Abstractions.WorkingMemoryPackage> BuildAsync(
        Guid engineerId,
        Guid? missionId,
        IReadOnlyList<string> currentConversation,
        Forge.AI.Abstractions.WorkingMemoryBudget? budget = null,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Working session state — lightweight session management for engineer work periods.
/// </summary>
public interface IWorkingSessionStore
{
    /// <summary>
    /// The nullable result means a missing session is reported as null rather than by throwing.
    /// </summary>
    Task<EngineerWorkingSession?> GetSessionAsync(Guid engineerId, CancellationToken cancellationToken = default);
    Task SaveSessionAsync(EngineerWorkingSession session, CancellationToken cancellationToken = default);
}

/// <summary>
/// Every mission-level method below is keyed only by missionId. The engineer and organization must
/// therefore be recoverable from the stored mission.
/// </summary>
public interface IEngineeringOperationsService
{
    /// <summary>
    /// Has no return value: any outcome is visible only through the stores it touches.
    /// </summary>
    Task EnsureEngineerReadyAsync(
        Guid organizationId,
        Guid engineerId,
        string engineerDisplayName,
        string productOwnership,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The optional missionId defaults to null, so a directive need not be tied to a mission.
    /// </summary>
    Task<DirectiveExchange> DirectAsync(
        Guid organizationId,
        Guid engineerId,
        string engineerDisplayName,
        string content,
        Guid? missionId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// This overload passes loose fields. The next one takes a single MissionAssignment.
    /// </summary>
    Task<EngineerMission> AssignMissionAsync(
        Guid organizationId,
        Guid engineerId,
        string title,
        string objective,
        CancellationToken cancellationToken = default);

    Task<EngineerMission> AssignMissionAsync(
        MissionAssignment assignment,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// MissionState names share values, so asking for Completed is indistinguishable from Done, and
    /// Archived from Cancelled.
    /// </summary>
    Task<EngineerMission> TransitionMissionAsync(
        Guid missionId,
        MissionState state,
        string reason,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Evidence is a plain string; the contract does not structure it.
    /// </summary>
    Task<EngineerMission> RequestReviewAsync(
        Guid missionId,
        string evidence,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns no mission, unlike RequestReviewAsync, so a caller must re-read the mission to see
    /// any resulting state.
    /// </summary>
    Task ReviewMissionAsync(
        Guid missionId,
        ReviewDisposition disposition,
        string feedback,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// EngineerUpdateKind aliases collapse to two values: Question and ClarifyingQuestion equal
    /// Blocker, and ProgressReport equals Progress.
    /// </summary>
    Task RecordEngineerUpdateAsync(
        Guid missionId,
        EngineerUpdateKind kind,
        string content,
        CancellationToken cancellationToken = default);

    Task RecordEngineeringDecisionAsync(
        Guid missionId,
        string title,
        string details,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The parameter is named verifiedEvidence, but the type is an ordinary string with no
    /// verification in the contract.
    /// </summary>
    Task PromoteKnowledgeAsync(
        Guid missionId,
        string title,
        string verifiedEvidence,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Needs both organization and engineer ids, while IWorkingSessionStore keys sessions by
    /// engineer alone.
    /// </summary>
    Task<EngineerWorkingSession> SetWorkingSessionAsync(
        Guid organizationId,
        Guid engineerId,
        WorkingSessionState state,
        CancellationToken cancellationToken = default);

    Task<DailyBriefing> GetDailyBriefingAsync(
        Guid engineerId,
        string engineerDisplayName,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the same snapshot type IProjectMemoryBuilder.BuildAsync produces, with the same
    /// organization and engineer inputs.
    /// </summary>
    Task<OperationalMemorySnapshot> RebuildProjectMemoryAsync(
        Guid organizationId,
        Guid engineerId,
        CancellationToken cancellationToken = default);
}

public interface IEngineeringJournal
{
    /// <summary>
    /// The limit defaults to 200, the same default as the timeline store.
    /// </summary>
    Task<IReadOnlyList<EngineeringJournalEntry>> GetEntriesAsync(
        Guid engineerId,
        int limit = 200,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Only append and read are declared, so there is no way to edit or remove a journal entry.
    /// </summary>
    Task AppendAsync(
        EngineeringJournalEntry entry,
        CancellationToken cancellationToken = default);
}

public interface IEngineerTimelineStore
{
    /// <summary>
    /// Also capped by a limit that defaults to 200.
    /// </summary>
    Task<IReadOnlyList<EngineerTimelineEntry>> GetTimelineAsync(
        Guid engineerId,
        int limit = 200,
        CancellationToken cancellationToken = default);

    Task AppendTimelineAsync(EngineerTimelineEntry entry,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Uses the short parameter name ct, unlike the other stores. A caller passing it by name must use
/// that spelling.
/// </summary>
public interface ILegacyAuthorityReviewStore
{
    Task<IReadOnlyList<LegacyAuthorityReview>> GetAuthorityReviewsAsync(Guid engineerId, CancellationToken ct = default);
    Task AppendAuthorityReviewAsync(LegacyAuthorityReview review, CancellationToken ct = default);
}

public interface IMissionStore
{
    /// <summary>
    /// includeArchived defaults to false. Note that MissionState.Archived is the same value as
    /// Cancelled.
    /// </summary>
    Task<IReadOnlyList<EngineerMission>> GetMissionsAsync(
        Guid engineerId,
        bool includeArchived = false,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Null signals an unknown mission id.
    /// </summary>
    Task<EngineerMission?> GetMissionAsync(
        Guid missionId,
        CancellationToken cancellationToken = default);

    Task UpsertMissionAsync(
        EngineerMission mission,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Groups four related collections: modules per organization, knowledge per module, release
/// candidates per organization with an optional module filter, and compatibility reviews per
/// release candidate.
/// </summary>
public interface IModuleStore
{
    Task<IReadOnlyList<EngineeringModule>> GetModulesAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default);

    Task<EngineeringModule?> GetModuleAsync(
        Guid moduleId,
        CancellationToken cancellationToken = default);

    Task UpsertModuleAsync(
        EngineeringModule module,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ModuleKnowledgeEntry>> GetModuleKnowledgeAsync(
        Guid moduleId,
        CancellationToken cancellationToken = default);

    Task AppendModuleKnowledgeAsync(
        ModuleKnowledgeEntry entry,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// A null moduleId means no module filter is requested.
    /// </summary>
    Task<IReadOnlyList<ModuleReleaseCandidate>> GetReleaseCandidatesAsync(
        Guid organizationId,
        Guid? moduleId = null,
        CancellationToken cancellationToken = default);

    Task<ModuleReleaseCandidate?> GetReleaseCandidateAsync(
        Guid releaseCandidateId,
        CancellationToken cancellationToken = default);

    Task UpsertReleaseCandidateAsync(
        ModuleReleaseCandidate releaseCandidate,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<PlatformCompatibilityReview>> GetPlatformReviewsAsync(
        Guid releaseCandidateId,
        CancellationToken cancellationToken = default);

    Task AppendPlatformReviewAsync(
        PlatformCompatibilityReview review,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Facts are append-only here: there is no update or delete.
/// </summary>
public interface IOperationalIntelligenceStore
{
    /// <summary>
    /// The limit defaults to 500, larger than the journal and timeline defaults.
    /// </summary>
    Task<IReadOnlyList<VerifiedIntelligenceFact>> GetFactsAsync(
        Guid engineerId,
        int limit = 500,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Bootstrap/prompt accepting lookup: current restriction facts are authoritative,
    /// while project manager and verified lore facts remain for same-source adjudication.
    /// </summary>
    Task<IReadOnlyList<VerifiedIntelligenceFact>> GetWorkingFactsAsync(
        Guid engineerId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Any correction must be recorded as a new fact, since no replace call exists.
    /// </summary>
    Task AppendFactAsync(
        VerifiedIntelligenceFact fact,
        CancellationToken cancellationToken = default);
}

public enum CustomerStatus { Active, Inactive, Prospect }

/// <summary>
/// Customers, projects, session records and billing are scoped by organization. Reviews are scoped
/// by mission, and single records by their own id.
/// </summary>
public interface IPlatformOperationsStore
{
    Task<IReadOnlyList<CustomerAccount>> GetCustomersAsync(Guid organizationId, CancellationToken cancellationToken = default);
    Task<CustomerAccount?> GetCustomerAsync(Guid customerId, CancellationToken cancellationToken = default);
    Task UpsertCustomerAsync(CustomerAccount customer, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<EngineeringProject>> GetProjectsAsync(Guid organizationId, CancellationToken cancellationToken = default);
    Task<EngineeringProject?> GetProjectAsync(Guid projectId, CancellationToken cancellationToken = default);
    Task UpsertProjectAsync(EngineeringProject project, CancellationToken cancellationToken = default);
    /// <summary>
    /// With engineerId null, the filter covers the whole organization.
    /// </summary>
    Task<IReadOnlyList<EngineeringSessionRecord>> GetSessionsAsync(Guid organizationId, Guid? engineerId = null, CancellationToken cancellationToken = default);
    Task<EngineeringSessionRecord?> GetSessionRecordAsync(Guid sessionId, CancellationToken cancellationToken = default);
    Task UpsertSessionAsync(EngineeringSessionRecord session, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<MissionReview>> GetReviewsAsync(Guid missionId, CancellationToken cancellationToken = default);
    Task AppendReviewAsync(MissionReview review, CancellationToken cancellationToken = default);
    /// <summary>
    /// With customerId null, billing is listed for the whole organization.
    /// </summary>
    Task<IReadOnlyList<BillingRecord>> GetBillingAsync(Guid organizationId, Guid? customerId = null, CancellationToken cancellationToken = default);
    Task AppendBillingAsync(BillingRecord billing, CancellationToken cancellationToken = default);
}

public interface IOperationsInitializer
{
    Task InitializeAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Takes a directory path and returns an int count, whose exact meaning the signature leaves open.
/// </summary>
public interface IOperationalSeedService
{
    Task<int> EnsureSeededAsync(string seedDirectory, CancellationToken cancellationToken = default);
}

/// <summary>
/// Workbook items are listed per project but fetched and upserted by their own item id.
/// </summary>
public interface IProjectWorkbookStore
{
    Task<IReadOnlyList<ProjectWorkbookItem>> GetWorkbookAsync(Guid projectId, CancellationToken cancellationToken = default);
    Task<ProjectWorkbookItem?> GetWorkbookItemAsync(Guid itemId, CancellationToken cancellationToken = default);
    Task UpsertWorkbookItemAsync(ProjectWorkbookItem item, CancellationToken cancellationToken = default);
}
