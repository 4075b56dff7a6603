/*
 * Serves many store interfaces by turning each call into a request through one AnvilClient on
 * routes under api/v1, so the instance keeps no records of its own. The only shared state is the
 * client and the organization id, both fixed in the constructor. Organization-scoped methods pass
 * the requested id, or the id carried by the record, through EnsureOrganization before any request
 * is made, and a mismatch throws. Most list reads turn a null client result into an empty list,
 * single-record reads hand back what the client returns, and several write methods throw
 * NotSupportedException without calling the client. No call order is required, since
 * InitializeAsync does nothing.
 */
using System.Net.Http;
using System.Net.Http.Json;
using Forge.EngineerRegistry.Abstractions;
using Forge.OrganizationRegistry.Abstractions;
using Forge.Operations.Abstractions;

namespace Forge.Hammer;

/// <summary>Hammer is only a client face; Anvil remains authoritative for organization/person tenancy.</summary>
public sealed class AnvilRemoteStores :
    IOperationsInitializer, IEngineerRegistry, IRulesOfEngagementStore, IKnowledgeInterviewStore,
    IWorkspaceDiscoveryStore, IMissionStore, IEngineerTimelineStore, IWorkingSessionStore, IEngineeringJournal,
    IOperationalIntelligenceStore, ILegacyAuthorityReviewStore, IOperationalMemoryStore,
    IReasoningSessionTelemetryStore, IPlatformOperationsStore, IProjectWorkbookStore, IModuleStore, IOrganizationConfigurationProvider
{
    /// <summary>
    /// Both fields are assigned only in the constructor and read by every method; _organizationId
    /// is the one organization this instance accepts in EnsureOrganization.
    /// </summary>
    AnvilClient _client; Guid _organizationId;
    /// <summary>
    /// Neither argument is checked here, so a null client only fails at the first call that uses
    /// it.
    /// </summary>
    public AnvilRemoteStores(AnvilClient client, Guid organizationId){_client=client;_organizationId=organizationId;}
    /// <summary>
    /// Because the method is async, an exception from EnsureOrganization is stored in the returned
    /// task and reaches the caller when it awaits. The organization id is not passed to the client
    /// call, which takes only the token.
    /// </summary>
    public async Task<IReadOnlyList<EngineeringModule>> GetModulesAsync(Guid requestedOrganizationId, CancellationToken cancellationToken=default){EnsureOrganization(requestedOrganizationId);return await _client.GetModulesAsync(cancellationToken);}
    /// <summary>
    /// The D format writes the guid as the hyphenated 36-character form used in the route. This
    /// read goes through no organization check and returns the client task directly without
    /// awaiting it.
    /// </summary>
    public Task<EngineeringModule> GetModuleAsync(Guid moduleId, CancellationToken cancellationToken=default)=>_client.GetAsync<EngineeringModule>($"api/v1/modules/{moduleId:D}",cancellationToken);
    /// <summary>
    /// The module's own id selects the route, and whatever the client returns from the PUT is
    /// discarded.
    /// </summary>
    public async Task UpsertModuleAsync(EngineeringModule module, CancellationToken cancellationToken=default)=>await _client.PutAsync<EngineeringModule,EngineeringModule>($"api/v1/modules/{module.ModuleId:D}",module,cancellationToken);
    /// <summary>
    /// A null response becomes an empty array, so callers can enumerate the result without a null
    /// check.
    /// </summary>
    public async Task<IReadOnlyList<ModuleKnowledgeEntry>> GetModuleKnowledgeAsync(Guid moduleId, CancellationToken cancellationToken=default)=>await _client.GetAsync<IReadOnlyList<ModuleKnowledgeEntry>>($"api/v1/modules/{moduleId:D}/knowledge",cancellationToken)??Array.Empty<ModuleKnowledgeEntry>();
    /// <summary>
    /// Always throws without contacting the server, whatever entry is passed.
    /// </summary>
    public Task AppendModuleKnowledgeAsync(ModuleKnowledgeEntry entry, CancellationToken cancellationToken=default)=>throw new NotSupportedException("Use the Anvil module knowledge API so provenance is validated server-side.");
    /// <summary>
    /// The query is added only when moduleId has a value: null yields "api/v1/module-releases", and
    /// a value yields that path plus "?moduleId=" and the hyphenated guid. A null response becomes
    /// an empty array.
    /// </summary>
    public async Task<IReadOnlyList<ModuleReleaseCandidate>> GetReleaseCandidatesAsync(Guid requestedOrganizationId, Guid? moduleId=null, CancellationToken cancellationToken=default){EnsureOrganization(requestedOrganizationId);return await _client.GetAsync<IReadOnlyList<ModuleReleaseCandidate>>("api/v1/module-releases"+(!moduleId.HasValue?string.Empty:$"?moduleId={moduleId:D}"),cancellationToken)??Array.Empty<ModuleReleaseCandidate>();}
    public Task<ModuleReleaseCandidate> GetReleaseCandidateAsync(Guid releaseCandidateId, CancellationToken cancellationToken=default)=>_client.GetAsync<ModuleReleaseCandidate>($"api/v1/module-releases/{releaseCandidateId:D}",cancellationToken);
    /// <summary>
    /// Always throws; this type offers no way to write release candidates.
    /// </summary>
    public Task UpsertReleaseCandidateAsync(ModuleReleaseCandidate releaseCandidate, CancellationToken cancellationToken=default)=>throw new NotSupportedException("Release state is controlled by Anvil review workflow endpoints.");
    public async Task<IReadOnlyList<PlatformCompatibilityReview>> GetPlatformReviewsAsync(Guid releaseCandidateId, CancellationToken cancellationToken=default)=>await _client.GetAsync<IReadOnlyList<PlatformCompatibilityReview>>($"api/v1/module-releases/{releaseCandidateId:D}/reviews",cancellationToken)??Array.Empty<PlatformCompatibilityReview>();
    /// <summary>
    /// Always throws; platform reviews can only be read through this type.
    /// </summary>
    public Task AppendPlatformReviewAsync(PlatformCompatibilityReview review, CancellationToken cancellationToken=default)=>throw new NotSupportedException("Platform reviews are controlled by Anvil review workflow endpoints.");
    /// <summary>
    /// Nothing needs preparing, so it returns an already completed task.
    /// </summary>
    public Task InitializeAsync(CancellationToken cancellationToken=default)=>Task.CompletedTask;
    /// <summary>
    /// A null response becomes a new empty list.
    /// </summary>
    public async Task<IReadOnlyList<EngineerProfile>> GetEngineersAsync(Guid requestedOrganizationId, CancellationToken cancellationToken=default){EnsureOrganization(requestedOrganizationId);return await _client.GetAsync<List<EngineerProfile>>("api/v1/engineers",cancellationToken)??new List<EngineerProfile>();}
    public Task<EngineerProfile> GetEngineerAsync(Guid engineerId, CancellationToken cancellationToken=default)=>_client.GetAsync<EngineerProfile>($"api/v1/engineers/{engineerId:D}",cancellationToken);
    /// <summary>
    /// The check uses the profile's own OrganizationId, so a profile from another organization
    /// throws before the PUT is sent.
    /// </summary>
    public async Task UpsertEngineerAsync(EngineerProfile engineer, CancellationToken cancellationToken=default){EnsureOrganization(engineer.OrganizationId);await _client.PutAsync<EngineerProfile,EngineerProfile>($"api/v1/engineers/{engineer.EngineerId:D}",engineer,cancellationToken);}    
    /// <summary>
    /// Downloads the full engineer list and counts it, so the count costs one list request. Passing
    /// the stored organization id means the organization check always passes here.
    /// </summary>
    public async Task<int> CountAsync(CancellationToken cancellationToken=default)=>(await GetEngineersAsync(_organizationId,cancellationToken)).Count;
    /// <summary>
    /// The client's result is returned as is, so a missing revision comes back however the client
    /// reports it.
    /// </summary>
    public Task<RulesOfEngagementRevision?> GetCurrentAsync(Guid engineerId, CancellationToken cancellationToken=default)=>_client.GetAsync<RulesOfEngagementRevision>($"api/v1/engineers/{engineerId:D}/rules-of-engagement",cancellationToken);
    public async Task<IReadOnlyList<RulesOfEngagementRevision>> GetHistoryAsync(Guid engineerId, CancellationToken cancellationToken=default)=>await _client.GetAsync<List<RulesOfEngagementRevision>>($"api/v1/engineers/{engineerId:D}/rules-of-engagement/history",cancellationToken)??new();
    /// <summary>
    /// The request body is built from the three strings. A null response is turned into
    /// InvalidOperationException rather than returned.
    /// </summary>
    public async Task<RulesOfEngagementRevision> AppendAsync(Guid engineerId, string format, string content, string createdBy, CancellationToken cancellationToken=default)=>await _client.PostAsync<AppendRulesOfEngagementRequest,RulesOfEngagementRevision>($"api/v1/engineers/{engineerId:D}/rules-of-engagement",new(format,content,createdBy),cancellationToken)??throw new InvalidOperationException("Anvil returned no Rules of Engagement revision.");
    /// <summary>
    /// An explicit interface implementation, since the class already has a public GetCurrentAsync
    /// with the same parameters for rules of engagement. It can only be reached through an
    /// IKnowledgeInterviewStore reference and has no default token.
    /// </summary>
    Task<KnowledgeInterview?> IKnowledgeInterviewStore.GetCurrentAsync(Guid engineerId, CancellationToken cancellationToken)=>_client.GetAsync<KnowledgeInterview>($"api/v1/engineers/{engineerId:D}/knowledge",cancellationToken);
    /// <summary>
    /// POSTs the interview to the route of its own EngineerId and ignores the response body.
    /// </summary>
    public async Task AppendAsync(KnowledgeInterview interview, CancellationToken cancellationToken=default)=>await _client.PostAsync<KnowledgeInterview,object>($"api/v1/engineers/{interview.EngineerId:D}/knowledge",interview,cancellationToken);
    /// <summary>
    /// Also explicit for the same reason as the knowledge interview read: the parameters match the
    /// other GetCurrentAsync methods.
    /// </summary>
    Task<WorkspaceDiscoverySnapshot?> IWorkspaceDiscoveryStore.GetCurrentAsync(Guid engineerId, CancellationToken cancellationToken)=>_client.GetAsync<WorkspaceDiscoverySnapshot>($"api/v1/engineers/{engineerId:D}/workspace-discovery",cancellationToken);
    /// <summary>
    /// The snapshot is replaced with PUT, in contrast to operational memory snapshots, which are
    /// sent with POST.
    /// </summary>
    public async Task SaveAsync(WorkspaceDiscoverySnapshot snapshot, CancellationToken cancellationToken=default)=>await _client.PutAsync<WorkspaceDiscoverySnapshot,WorkspaceDiscoverySnapshot>($"api/v1/engineers/{snapshot.EngineerId:D}/workspace-discovery",snapshot,cancellationToken);
    /// <summary>
    /// bool.ToString gives "True" or "False", so it is lowered: false produces
    /// "?includeArchived=false".
    /// </summary>
    public async Task<IReadOnlyList<EngineerMission>> GetMissionsAsync(Guid engineerId, bool includeArchived=false, CancellationToken cancellationToken=default)=>await _client.GetAsync<List<EngineerMission>>($"api/v1/engineers/{engineerId:D}/missions?includeArchived={includeArchived.ToString().ToLowerInvariant()}",cancellationToken)??new();
    public Task<EngineerMission?> GetMissionAsync(Guid missionId, CancellationToken cancellationToken=default)=>_client.GetAsync<EngineerMission>($"api/v1/missions/{missionId:D}",cancellationToken);
    public async Task UpsertMissionAsync(EngineerMission mission, CancellationToken cancellationToken=default)=>await _client.PutAsync<EngineerMission,EngineerMission>($"api/v1/missions/{mission.MissionId:D}",mission,cancellationToken);
    /// <summary>
    /// The limit goes into the query unchecked, so zero or a negative value is sent as written; the
    /// default is 200.
    /// </summary>
    public async Task<IReadOnlyList<EngineerTimelineEntry>> GetTimelineAsync(Guid engineerId,int limit=200,CancellationToken cancellationToken=default)=>await _client.GetAsync<List<EngineerTimelineEntry>>($"api/v1/engineers/{engineerId:D}/timeline?limit={limit}",cancellationToken)??new();
    public async Task AppendTimelineAsync(EngineerTimelineEntry entry, CancellationToken cancellationToken=default)=>await _client.PostAsync<EngineerTimelineEntry,object>($"api/v1/engineers/{entry.EngineerId:D}/timeline",entry,cancellationToken);
    /// <summary>
    /// Read keyed by engineer, not by session, so each engineer has a single working session route.
    /// </summary>
    public Task<EngineerWorkingSession?> GetSessionAsync(Guid engineerId, CancellationToken cancellationToken=default)=>_client.GetAsync<EngineerWorkingSession>($"api/v1/engineers/{engineerId:D}/working-session",cancellationToken);
    public async Task SaveSessionAsync(EngineerWorkingSession session, CancellationToken cancellationToken=default)=>await _client.PutAsync<EngineerWorkingSession,EngineerWorkingSession>($"api/v1/engineers/{session.EngineerId:D}/working-session",session,cancellationToken);
    /// <summary>
    /// Same pattern as the timeline: limit in the query, default 200, null becomes an empty list.
    /// </summary>
    public async Task<IReadOnlyList<EngineeringJournalEntry>> GetEntriesAsync(Guid engineerId,int limit=200,CancellationToken cancellationToken=default)=>await _client.GetAsync<List<EngineeringJournalEntry>>($"api/v1/engineers/{engineerId:D}/journal?limit={limit}",cancellationToken)??new();
    public async Task AppendAsync(EngineeringJournalEntry entry, CancellationToken cancellationToken=default)=>await _client.PostAsync<EngineeringJournalEntry,object>($"api/v1/engineers/{entry.EngineerId:D}/journal",entry,cancellationToken);
    /// <summary>
    /// The default limit is 500, higher than the journal and timeline defaults.
    /// </summary>
    public async Task<IReadOnlyList<VerifiedIntelligenceFact>> GetFactsAsync(Guid engineerId,int limit=500,CancellationToken cancellationToken=default)=>await _client.GetAsync<List<VerifiedIntelligenceFact>>($"api/v1/engineers/{engineerId:D}/intelligence?limit={limit}",cancellationToken)??new();
    /// <summary>
    /// Unlike the other list reads, a null response throws instead of becoming empty, so callers
    /// are stopped rather than left working from no current facts.
    /// </summary>
    public async Task<IReadOnlyList<VerifiedIntelligenceFact>> GetWorkingFactsAsync(Guid engineerId, CancellationToken cancellationToken=default)=>await _client.GetAsync<List<VerifiedIntelligenceFact>>($"api/v1/engineers/{engineerId:D}/intelligence/working",cancellationToken)??throw new InvalidOperationException("Current working knowledge is unavailable. Stop engineering; do not substitute historical events.");
    /// <summary>
    /// A null response becomes an empty list; this method names its token ct.
    /// </summary>
    public async Task<IReadOnlyList<LegacyAuthorityReview>> GetAuthorityReviewsAsync(Guid engineerId, CancellationToken ct=default)=>await _client.GetAsync<List<LegacyAuthorityReview>>($"api/v1/engineers/{engineerId:D}/authority-reviews",ct)??new();
    /// <summary>
    /// Always throws; authority reviews can only be read here.
    /// </summary>
    public Task AppendAuthorityReviewAsync(LegacyAuthorityReview review, CancellationToken ct=default)=>throw new NotSupportedException("Use the authenticated Anvil authority-review workflow; review provenance is server-owned.");
    public async Task AppendFactAsync(VerifiedIntelligenceFact fact, CancellationToken cancellationToken=default)=>await _client.PostAsync<VerifiedIntelligenceFact,object>($"api/v1/engineers/{fact.EngineerId:D}/intelligence",fact,cancellationToken);
    /// <summary>
    /// Explicit for the same reason as the other GetCurrentAsync implementations.
    /// </summary>
    Task<OperationalMemorySnapshot?> IOperationalMemoryStore.GetCurrentAsync(Guid engineerId, CancellationToken cancellationToken)=>_client.GetAsync<OperationalMemorySnapshot>($"api/v1/engineers/{engineerId:D}/memory",cancellationToken);
    /// <summary>
    /// The int limit parameter, default 100, separates this overload from the rules of engagement
    /// GetHistoryAsync.
    /// </summary>
    public async Task<IReadOnlyList<OperationalMemorySnapshot>> GetHistoryAsync(Guid engineerId,int limit=100,CancellationToken cancellationToken=default)=>await _client.GetAsync<List<OperationalMemorySnapshot>>($"api/v1/engineers/{engineerId:D}/memory/history?limit={limit}",cancellationToken)??new();
    /// <summary>
    /// Sends the snapshot with POST, so each save goes to the memory route as a new submission
    /// rather than a PUT.
    /// </summary>
    public async Task SaveSnapshotAsync(OperationalMemorySnapshot snapshot, CancellationToken cancellationToken=default)=>await _client.PostAsync<OperationalMemorySnapshot,object>($"api/v1/engineers/{snapshot.EngineerId:D}/memory",snapshot,cancellationToken);
    /// <summary>
    /// Telemetry is POSTed to the engineer's route and the response is ignored.
    /// </summary>
    public async Task AppendAsync(ReasoningSessionTelemetry telemetry,CancellationToken cancellationToken=default)=>await _client.PostAsync<ReasoningSessionTelemetry,object>($"api/v1/engineers/{telemetry.EngineerId:D}/session-telemetry",telemetry,cancellationToken);
    public async Task<IReadOnlyList<ReasoningSessionTelemetry>> GetRecentAsync(Guid engineerId,int limit=50,CancellationToken cancellationToken=default)=>await _client.GetAsync<List<ReasoningSessionTelemetry>>($"api/v1/engineers/{engineerId:D}/session-telemetry?limit={limit}",cancellationToken)??new();
    /// <summary>
    /// After the check, the route carries no organization id; the result is returned without a null
    /// check.
    /// </summary>
    public async Task<OrganizationConfiguration> GetAsync(Guid requestedOrganizationId, CancellationToken cancellationToken=default){EnsureOrganization(requestedOrganizationId);return await _client.GetAsync<OrganizationConfiguration>("api/v1/organization/configuration",cancellationToken);}
    /// <summary>
    /// The check uses the configuration's own OrganizationId. A null response from the PUT throws
    /// rather than being returned.
    /// </summary>
    public async Task<OrganizationConfiguration> SaveAsync(OrganizationConfiguration configuration, CancellationToken cancellationToken=default){EnsureOrganization(configuration.OrganizationId);return await _client.PutAsync<OrganizationConfiguration,OrganizationConfiguration>("api/v1/organization/configuration",configuration,cancellationToken)??throw new InvalidOperationException("Anvil returned no organization configuration.");}
    /// <summary>
    /// Listing goes through a dedicated client method, after the same organization check as the
    /// other list reads.
    /// </summary>
    public async Task<IReadOnlyList<CustomerAccount>> GetCustomersAsync(Guid requestedOrganizationId, CancellationToken cancellationToken=default){EnsureOrganization(requestedOrganizationId);return await _client.GetCustomersAsync(cancellationToken);}
    public Task<CustomerAccount?> GetCustomerAsync(Guid customerId,CancellationToken cancellationToken=default)=>_client.GetAsync<CustomerAccount>($"api/v1/customers/{customerId:D}",cancellationToken);
    /// <summary>
    /// Always throws; customer records can only be read through this type.
    /// </summary>
    public Task UpsertCustomerAsync(CustomerAccount customer,CancellationToken cancellationToken=default)=>throw new NotSupportedException("Working Memory is read-only for customer records.");
    public async Task<IReadOnlyList<EngineeringProject>> GetProjectsAsync(Guid requestedOrganizationId, CancellationToken cancellationToken=default){EnsureOrganization(requestedOrganizationId);return await _client.GetProjectsAsync(cancellationToken);}
    public Task<EngineeringProject?> GetProjectAsync(Guid projectId,CancellationToken cancellationToken=default)=>_client.GetAsync<EngineeringProject>($"api/v1/projects/{projectId:D}",cancellationToken);
    /// <summary>
    /// Always throws; project records can only be read through this type.
    /// </summary>
    public Task UpsertProjectAsync(EngineeringProject project,CancellationToken cancellationToken=default)=>throw new NotSupportedException("Working Memory is read-only for project records.");
    /// <summary>
    /// The engineerId query is added only when a value is given, the same way as the module filter
    /// for release candidates.
    /// </summary>
    public async Task<IReadOnlyList<EngineeringSessionRecord>> GetSessionsAsync(Guid requestedOrganizationId,Guid? engineerId=null,CancellationToken cancellationToken=default){EnsureOrganization(requestedOrganizationId);return await _client.GetAsync<List<EngineeringSessionRecord>>("api/v1/sessions"+(!engineerId.HasValue?"":$"?engineerId={engineerId:D}"),cancellationToken)??new List<EngineeringSessionRecord>();}
    public Task<EngineeringSessionRecord?> GetSessionRecordAsync(Guid sessionId,CancellationToken cancellationToken=default)=>_client.GetAsync<EngineeringSessionRecord>($"api/v1/sessions/{sessionId:D}",cancellationToken);
    /// <summary>
    /// Always throws, with no message.
    /// </summary>
    public Task UpsertSessionAsync(EngineeringSessionRecord session,CancellationToken cancellationToken=default)=>throw new NotSupportedException();
    public async Task<IReadOnlyList<MissionReview>> GetReviewsAsync(Guid missionId,CancellationToken cancellationToken=default)=>await _client.GetAsync<List<MissionReview>>($"api/v1/missions/{missionId:D}/reviews",cancellationToken)??new();
    /// <summary>
    /// Forwarded to the client's own AppendReviewAsync instead of a generic POST.
    /// </summary>
    public async Task AppendReviewAsync(MissionReview review,CancellationToken cancellationToken=default)=>await _client.AppendReviewAsync(review,cancellationToken);
    /// <summary>
    /// Filtering happens locally after the whole billing list is fetched. With customerId null
    /// every record is kept; with a value only records whose CustomerId equals it remain, for
    /// example three records with one match yield an array of one.
    /// </summary>
    public async Task<IReadOnlyList<BillingRecord>> GetBillingAsync(Guid requestedOrganizationId,Guid? customerId=null,CancellationToken cancellationToken=default){EnsureOrganization(requestedOrganizationId);return (await _client.GetBillingAsync(cancellationToken)).Where(x=>!customerId.HasValue||x.CustomerId==customerId).ToArray();}
    /// <summary>
    /// Always throws, with no message.
    /// </summary>
    public Task AppendBillingAsync(BillingRecord billing,CancellationToken cancellationToken=default)=>throw new NotSupportedException();
    /// <summary>
    /// Returns the client's task directly; no organization or null handling is done here.
    /// </summary>
    public Task<IReadOnlyList<ProjectWorkbookItem>> GetWorkbookAsync(Guid projectId,CancellationToken cancellationToken=default)=>_client.GetWorkbookAsync(projectId,cancellationToken);
    public Task<ProjectWorkbookItem?> GetWorkbookItemAsync(Guid itemId,CancellationToken cancellationToken=default)=>_client.GetAsync<ProjectWorkbookItem>($"api/v1/workbook/{itemId:D}",cancellationToken);
    /// <summary>
    /// Forwarded to the client's dedicated update method.
    /// </summary>
    public async Task UpsertWorkbookItemAsync(ProjectWorkbookItem item,CancellationToken cancellationToken=default)=>await _client.UpdateWorkbookItemAsync(item,cancellationToken);
    /// <summary>
    /// Called first by every organization-scoped method; any id other than the one given to the
    /// constructor throws InvalidOperationException.
    /// </summary>
    void EnsureOrganization(Guid requestedOrganizationId){if(requestedOrganizationId!=_organizationId)throw new InvalidOperationException("Hammer cannot cross an Anvil organization boundary.");}
}
