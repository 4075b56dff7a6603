/*
 * Keeps an engineer's persistent operational record and runs AI reasoning exchanges against it.
 * Every persisted value lives behind the injected stores, so the kernel holds no mutable state of
 * its own. Each write path follows the same chain: change the mission or session if needed, append
 * a timeline entry, a journal entry and usually a verified fact, merge the new ids into the
 * mission, and rebuild project memory. The fact's source id points at the timeline or review entry
 * written just before it. Reasoning calls are the exception: they build working memory from a
 * trimmed conversation, call the provider, validate its reply and record telemetry whether the
 * call succeeds or fails.
 */
using Forge.AI.Abstractions;
using Forge.EngineerRegistry.Abstractions;
using Forge.Operations.Abstractions;
using Forge.OrganizationRegistry.Abstractions;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Forge.Operations;

/// <summary>
/// One object serves both the engineer-facing kernel contract and the operations-service contract,
/// so every public member below runs over the same stores.
/// </summary>
public sealed class EngineerKernel :
    IEngineerKernel,
    IEngineeringOperationsService
{
    /// <summary>
    /// All collaborators arrive through the constructor and are only read, never reassigned.
    /// Onboarding, missions, reasoning and briefings therefore share the same backing stores.
    /// </summary>
    private readonly IOperationsInitializer _initializer;
    private readonly IMissionStore _missionStore;
    private readonly IEngineerTimelineStore _timelineStore;
    private readonly IWorkingSessionStore _sessionStore;
    private readonly IEngineeringJournal _journal;
    private readonly IRulesOfEngagementStore _rulesOfEngagementStore;
    private readonly IKnowledgeInterviewStore _knowledgeInterviewStore;
    private readonly IOperationalIntelligenceStore _intelligenceStore;
    private readonly IWorkingMemoryBuilder _workingMemoryBuilder;
    private readonly IProjectMemoryBuilder _projectMemoryBuilder;
    private readonly IReasoningSessionTelemetryStore _telemetryStore;
    private readonly IEngineerRegistry _engineerRegistry;
    private readonly IOrganizationConfigurationProvider _organizationConfigurationProvider;
    private readonly IAIProvider _aiProvider;

    /// <summary>
    /// Stores each dependency exactly as given; no argument is checked here, so a missing
    /// dependency surfaces only when a member that uses it runs.
    /// </summary>
    public EngineerKernel(
        IOperationsInitializer initializer,
        IMissionStore missionStore,
        IEngineerTimelineStore timelineStore,
        IWorkingSessionStore sessionStore,
        IEngineeringJournal journal,
        IRulesOfEngagementStore rulesOfEngagementStore,
        IKnowledgeInterviewStore knowledgeInterviewStore,
        IOperationalIntelligenceStore intelligenceStore,
        IWorkingMemoryBuilder workingMemoryBuilder,
        IProjectMemoryBuilder projectMemoryBuilder,
        IReasoningSessionTelemetryStore telemetryStore,
        IEngineerRegistry engineerRegistry,
        IOrganizationConfigurationProvider organizationConfigurationProvider,
        IAIProvider aiProvider)
    {
        _initializer = initializer;
        _missionStore = missionStore;
        _timelineStore = timelineStore;
        _sessionStore = sessionStore;
        _journal = journal;
        _rulesOfEngagementStore = rulesOfEngagementStore;
        _knowledgeInterviewStore = knowledgeInterviewStore;
        _intelligenceStore = intelligenceStore;
        _workingMemoryBuilder = workingMemoryBuilder;
        _projectMemoryBuilder = projectMemoryBuilder;
        _telemetryStore = telemetryStore;
        _engineerRegistry = engineerRegistry;
        _organizationConfigurationProvider = organizationConfigurationProvider;
        _aiProvider = aiProvider;
    }
    /// <summary>
    /// Readies an engineer in a fixed order: storage initialization, loading of rules and
    /// interview, policy checks, then records written under stable ids, and finally a
    /// project-memory rebuild.
    /// </summary>
    public async Task EnsureEngineerReadyAsync(
        Guid organizationId,
        Guid engineerId,
        string engineerDisplayName,
        string productOwnership,
        CancellationToken cancellationToken = default)
    {
        // The initializer runs before any store read, so the stores are prepared before the rules
        // or interview are looked up.
        await _initializer.InitializeAsync(cancellationToken).ConfigureAwait(false);
        var roe = await _rulesOfEngagementStore.GetCurrentAsync(engineerId, cancellationToken).ConfigureAwait(false);
        var interview = await _knowledgeInterviewStore.GetCurrentAsync(engineerId, cancellationToken).ConfigureAwait(false);
        // The knowledge check runs before the rules check. When the rules are not yet verified,
        // the method returns without writing any record and without rebuilding memory.
        MandatoryKnowledgePolicy.RequireKnowledge(interview);
        if (!MandatoryKnowledgePolicy.RulesVerified(roe))
        {
            return;
        }

        // This combined check runs only once the rules have passed the verification test above.
        MandatoryKnowledgePolicy.RequireVerified(roe, interview);

        // StableId makes this id deterministic per engineer, so the existence check below finds
        // the same onboarding mission on every later call and the mission is written only once.
        var onboardingMissionId = StableId(engineerId, "mission:onboarding");
        if (await _missionStore.GetMissionAsync(onboardingMissionId, cancellationToken).ConfigureAwait(false) is null)
        {
            // The onboarding record is backdated one day. Its creation and start time sit two
            // hours before completion, so it sorts before any real work.
            var completedAt = DateTimeOffset.UtcNow.AddDays(-1);
            await _missionStore.UpsertMissionAsync(new EngineerMission(
                onboardingMissionId,
                organizationId,
                engineerId,
                "Complete engineer onboarding",
                "Establish verified identity, ownership, Rules of Engagement, institutional knowledge, and a portable engineer package.",
                MissionState.Done,
                completedAt.AddHours(-2),
                completedAt,
                completedAt,
                1,
                productOwnership,
                MissionPriority.High,
                "Establish the permanent verified engineer record.",
                ["Identity verified", "ROE versioned", "Institutional knowledge preserved", "Engineer package exported"],
                completedAt.AddHours(-2)), cancellationToken).ConfigureAwait(false);

            // The timeline entry, the fact and the mission all use stable ids, so a second
            // first-time run would reuse the same ids. Any de-duplication by id is left to the
            // stores.
            var timelineId = StableId(engineerId, "timeline:onboarding");
            await _timelineStore.AppendTimelineAsync(new EngineerTimelineEntry(
                timelineId,
                organizationId,
                engineerId,
                TimelineEntryType.Deployment,
                "Engineer onboarding completed",
                $"{engineerDisplayName} received a permanent desk and verified onboarding record.",
                "onboarding:wp001",
                onboardingMissionId,
                completedAt), cancellationToken).ConfigureAwait(false);
            // The fact's source event is the onboarding timeline entry written just above, which
            // ties the evidence to that entry.
            await AppendFactAsync(
                StableId(engineerId, "fact:onboarding-completed"),
                organizationId,
                engineerId,
                onboardingMissionId,
                EngineeringFactType.Completion,
                "Engineer onboarding completed",
                "Identity, ownership, Rules of Engagement, knowledge interview, and package were persisted through the onboarding workflow.",
                timelineId,
                completedAt,
                cancellationToken).ConfigureAwait(false);
        }

        // Unlike onboarding, the ownership entry and fact are not guarded by an existence check.
        // They are appended on every call, always with the same stable ids and a fresh timestamp.
        var ownershipTimelineId = StableId(engineerId, "timeline:decision:persistent-ownership");
        await _timelineStore.AppendTimelineAsync(new EngineerTimelineEntry(
            ownershipTimelineId,
            organizationId,
            engineerId,
            TimelineEntryType.Decision,
            "Persistent project ownership confirmed",
            $"{engineerDisplayName} permanently owns {productOwnership}; ownership does not move implicitly.",
            "platform-invariants",
            null,
            DateTimeOffset.UtcNow), cancellationToken).ConfigureAwait(false);
        await AppendFactAsync(
            StableId(engineerId, "fact:decision:persistent-ownership"),
            organizationId,
            engineerId,
            null,
            EngineeringFactType.Decision,
            "Persistent project ownership confirmed",
            $"{engineerDisplayName} permanently owns {productOwnership}.",
            ownershipTimelineId,
            DateTimeOffset.UtcNow,
            cancellationToken).ConfigureAwait(false);

        // A working session is created in the NoMission state only when none exists, so an
        // existing session state is never reset here.
        if (await _sessionStore.GetSessionAsync(engineerId, cancellationToken).ConfigureAwait(false) is null)
        {
            var now = DateTimeOffset.UtcNow;
            await _sessionStore.SaveSessionAsync(new EngineerWorkingSession(engineerId, organizationId, WorkingSessionState.NoMission, now, now), cancellationToken).ConfigureAwait(false);
        }

        // The rules entry is keyed by revision, so each new revision gets its own stable timeline
        // and fact ids, while repeating the same revision reuses them.
        if (roe is not null)
        {
            var roeTimelineId = StableId(engineerId, $"timeline:roe:{roe.Revision}");
            await _timelineStore.AppendTimelineAsync(new EngineerTimelineEntry(
                roeTimelineId,
                organizationId,
                engineerId,
                TimelineEntryType.Activation,
                $"Rules of Engagement revision {roe.Revision}",
                $"Immutable {roe.Format} revision verified by SHA-256 {roe.ContentSha256[..12]}.",
                "rules-of-engagement",
                null,
                roe.CreatedAt), cancellationToken).ConfigureAwait(false);
            await AppendFactAsync(
                StableId(engineerId, $"fact:roe:{roe.Revision}"),
                organizationId,
                engineerId,
                null,
                EngineeringFactType.VerifiedKnowledge,
                $"Rules of Engagement revision {roe.Revision}",
                $"Immutable ROE content verified by SHA-256 {roe.ContentSha256}.",
                roeTimelineId,
                roe.CreatedAt,
                cancellationToken).ConfigureAwait(false);
        }

        // The interview gets a timeline milestone keyed by its version but, unlike the rules, no
        // verified fact.
        if (interview is not null)
        {
            var knowledgeTimelineId = StableId(engineerId, $"timeline:knowledge:{interview.Version}");
            await _timelineStore.AppendTimelineAsync(new EngineerTimelineEntry(
                knowledgeTimelineId,
                organizationId,
                engineerId,
                TimelineEntryType.Milestone,
                $"Institutional knowledge version {interview.Version}",
                $"{interview.Answers.Count} interview answers preserved as permanent engineering context.",
                "institutional-knowledge",
                interview.InterviewId,
                interview.CompletedAt), cancellationToken).ConfigureAwait(false);
        }

        // Rebuilding last lets the project-memory snapshot include every record written above.
        await RebuildProjectMemoryAsync(organizationId, engineerId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A single directive becomes a one-line conversation carrying the same "Engineering Director:
    /// " label that ReasonWithContextAsync builds. That label then matches the last entry, so it is
    /// not added twice.
    /// </summary>
    public Task<DirectiveExchange> DirectAsync(
        Guid organizationId,
        Guid engineerId,
        string engineerDisplayName,
        string content,
        Guid? missionId = null,
        CancellationToken cancellationToken = default)
    {
        return DirectWithConversationAsync(
            organizationId,
            engineerId,
            engineerDisplayName,
            content,
            ["Engineering Director: " + content.Trim()],
            missionId,
            cancellationToken);
    }

    /// <summary>
    /// Runs the reasoning path with the director as speaker over a caller-supplied conversation
    /// history.
    /// </summary>
    public Task<DirectiveExchange> DirectWithConversationAsync(
        Guid organizationId,
        Guid engineerId,
        string engineerDisplayName,
        string content,
        IReadOnlyList<string> currentConversation,
        Guid? missionId = null,
        CancellationToken cancellationToken = default)
    {
        return ReasonWithContextAsync(
            organizationId,
            engineerId,
            engineerDisplayName,
            content,
            currentConversation,
            missionId,
            ReasoningSpeaker.EngineeringDirector,
            cancellationToken);
    }

    /// <summary>
    /// Feeds execution output back into reasoning under the VerifiedSpark speaker. That speaker
    /// changes the label, the timeline type and the journal category, and re-appends the latest
    /// director line.
    /// </summary>
    public Task<DirectiveExchange> ContinueAfterExecutionAsync(
        Guid organizationId,
        Guid engineerId,
        string engineerDisplayName,
        string executionResults,
        IReadOnlyList<string> currentConversation,
        Guid? missionId = null,
        CancellationToken cancellationToken = default)
    {
        return ReasonWithContextAsync(
            organizationId,
            engineerId,
            engineerDisplayName,
            executionResults,
            currentConversation,
            missionId,
            ReasoningSpeaker.VerifiedSpark,
            cancellationToken);
    }

    /// <summary>
    /// Performs one reasoning cycle: validate inputs, resolve provider settings, build bounded
    /// working memory, log the directive, call the provider, then record telemetry, journal,
    /// mission links and memory.
    /// </summary>
    private async Task<DirectiveExchange> ReasonWithContextAsync(
        Guid organizationId,
        Guid engineerId,
        string engineerDisplayName,
        string content,
        IReadOnlyList<string> currentConversation,
        Guid? missionId,
        ReasoningSpeaker sourceSpeaker,
        CancellationToken cancellationToken)
    {
        // Blank input is rejected before any store is touched, so nothing is logged for an empty
        // directive.
        if (string.IsNullOrWhiteSpace(content))
        {
            throw new ArgumentException("A directive cannot be empty.", nameof(content));
        }

        var startedAt = DateTimeOffset.UtcNow;
        // Organization configuration is mandatory because it supplies the memory budget even when
        // the engineer overrides the provider.
        var configuration = await _organizationConfigurationProvider.GetAsync(organizationId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Configure this organization's AI provider before directing an engineer.");
        var engineer = await _engineerRegistry.GetEngineerAsync(engineerId, cancellationToken).ConfigureAwait(false);
        if (engineer is null)
        {
            throw new InvalidOperationException("The Product Engineer is not registered in the owning Anvil.");
        }

        // The organization check stops one organization's configuration and records from being
        // used with another organization's engineer.
        if (engineer.OrganizationId != organizationId)
        {
            throw new InvalidOperationException("The Product Engineer does not belong to the requested organization.");
        }

        // Each setting falls back to the organization value on its own. An override that sets only
        // Model still uses the organization's profile and secret reference.
        var reasoningOverride = engineer.Preferences.Reasoning;
        var providerProfile = reasoningOverride?.ProviderProfile ?? configuration.ProviderProfile;
        var model = reasoningOverride?.Model ?? configuration.Model;
        var secretReference = reasoningOverride?.SecretReference ?? configuration.SecretReference;

        var budget = new WorkingMemoryBudget(
            configuration.MaximumWorkingMemoryTokens,
            configuration.RecentFacts,
            configuration.RecentHistoryItems,
            configuration.RecentEngineeringEvents,
            configuration.RecentDecisions);
        var directiveLabel = (sourceSpeaker == ReasoningSpeaker.VerifiedSpark
            ? "Verified Spark Execution"
            : "Engineering Director") + ": " + content.Trim();
        // Blank entries are dropped and the rest trimmed. The directive label is appended unless
        // it is already the final entry under ordinal comparison. For example, ["Engineering
        // Director: fix build"] plus content "fix build" stays one item.
        var conversation = new List<string>(currentConversation
            .Where(static value => !string.IsNullOrWhiteSpace(value))
            .Select(static value => value.Trim()));
        if (conversation.Count == 0 ||
            !string.Equals(conversation[^1], directiveLabel, StringComparison.Ordinal))
        {
            conversation.Add(directiveLabel);
        }

        // For execution continuations the newest director line is appended as authoritative
        // direction. It comes after the Spark output, so it survives the six-item cut below.
        if (sourceSpeaker == ReasoningSpeaker.VerifiedSpark)
        {
            var latestDirector = currentConversation.LastOrDefault(static value =>
                value.StartsWith("Engineering Director:", StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(latestDirector))
            {
                // The slice drops the 21-character "Engineering Director:" prefix, and trimming
                // removes the following space. "Engineering Director: ship it" yields "ship it".
                conversation.Add("AUTHORITATIVE CURRENT DIRECTOR DIRECTION: " +
                    latestDirector["Engineering Director:".Length..].Trim());
            }
        }

        // Only the last six conversation lines reach working memory. A ten-line conversation
        // passes lines five through ten.
        var workingMemory = await _workingMemoryBuilder.BuildAsync(
            engineerId,
            missionId,
            conversation.TakeLast(6).ToArray(),
            budget,
            cancellationToken).ConfigureAwait(false);
        var conversationSessionId = Guid.NewGuid();
        var executionContext = new AIExecutionContext(
            organizationId,
            engineerId,
            providerProfile,
            model,
            secretReference,
            workingMemory,
            conversationSessionId);
        // A provider named Codex in any letter case gets a fixed local label. Any other provider
        // is labeled "profile (model)" from the resolved settings.
        var providerLabel = string.Equals(_aiProvider.Name, "Codex", StringComparison.OrdinalIgnoreCase)
            ? "Codex (Local)"
            : $"{providerProfile} ({model})";

        var directive = new EphemeralReasoningMessage(
            Guid.NewGuid(),
            organizationId,
            engineerId,
            sourceSpeaker,
            content.Trim(),
            sourceSpeaker == ReasoningSpeaker.VerifiedSpark ? "VerifiedSparkExecution" : "EphemeralWorkingMemory",
            missionId,
            startedAt,
            workingMemory.SessionId);

        // The directive is written to the timeline before the provider is called, so it stays
        // recorded even when reasoning fails.
        var timelineId = Guid.NewGuid();
        var isExecutionContinuation = sourceSpeaker == ReasoningSpeaker.VerifiedSpark;
        await _timelineStore.AppendTimelineAsync(new EngineerTimelineEntry(
            timelineId,
            organizationId,
            engineerId,
            isExecutionContinuation ? TimelineEntryType.Progress : TimelineEntryType.Directive,
            isExecutionContinuation ? "Verified Spark execution returned" : "Directive from Engineering Director",
            directive.Content,
            isExecutionContinuation ? "kernel:spark-execution" : "hammer:engineering-director",
            missionId,
            startedAt), cancellationToken).ConfigureAwait(false);

        AIReasoningResult result;
        // Validation runs inside the same try, so a malformed reply is handled like a provider
        // failure: failure telemetry, then the original exception.
        try
        {
            result = await _aiProvider.ReasonAsync(executionContext, cancellationToken).ConfigureAwait(false);
            ValidateReasoningResponse(result, startedAt);
        }
        catch
        {
            // Failure telemetry reports the working-memory token estimate as input tokens and zero
            // output tokens. It is marked unsuccessful, and the exception is rethrown unchanged.
            var failedAt = DateTimeOffset.UtcNow;
            await _telemetryStore.AppendAsync(new ReasoningSessionTelemetry(
                workingMemory.SessionId,
                organizationId,
                engineerId,
                missionId,
                startedAt,
                failedAt,
                JsonSerializer.SerializeToUtf8Bytes(workingMemory).Length,
                workingMemory.EstimatedTokens,
                0,
                (long)(failedAt - startedAt).TotalMilliseconds,
                providerLabel,
                false), cancellationToken).ConfigureAwait(false);
            throw;
        }

        // The reply is attributed to the engineer AI with the provider label as its source, and is
        // stamped with the provider's completion time rather than local time.
        var response = new EphemeralReasoningMessage(
            Guid.NewGuid(),
            organizationId,
            engineerId,
            ReasoningSpeaker.EngineerAi,
            result.Response,
            providerLabel,
            missionId,
            result.CompletedAt,
            workingMemory.SessionId);

        // Payload size is the UTF-8 JSON byte length of the working memory. Duration is whole
        // milliseconds from the start of the cycle to the provider's completion time.
        var telemetry = new ReasoningSessionTelemetry(
            workingMemory.SessionId,
            organizationId,
            engineerId,
            missionId,
            startedAt,
            result.CompletedAt,
            JsonSerializer.SerializeToUtf8Bytes(workingMemory).Length,
            result.InputTokens,
            result.OutputTokens,
            (long)(result.CompletedAt - startedAt).TotalMilliseconds,
            providerLabel,
            true);
        await _telemetryStore.AppendAsync(telemetry, cancellationToken).ConfigureAwait(false);

        // Impact areas drop blanks and case-insensitive duplicates. Durable updates drop only
        // blanks, and both become empty arrays when the provider sends null.
        var impactAreas = result.ImpactAreas?
            .Where(static value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray() ?? [];
        var durableUpdates = result.DurableUpdates?
            .Where(static value => !string.IsNullOrWhiteSpace(value))
            .ToArray() ?? [];
        var assessment = string.IsNullOrWhiteSpace(result.Assessment)
            ? "Engineering direction evaluated against Working Memory."
            : result.Assessment.Trim();

        // The journal category separates execution continuations from discussion, and the
        // engineer's display name is recorded as author.
        var journalEntry = new EngineeringJournalEntry(
            Guid.NewGuid(),
            organizationId,
            engineerId,
            missionId,
            isExecutionContinuation ? "Spark Execution" : "Engineering Discussion",
            assessment,
            BuildImpactJournalDetails(impactAreas, durableUpdates, result.RecommendedNextAction, result.Readiness),
            engineerDisplayName,
            result.CompletedAt);
        await _journal.AppendAsync(journalEntry, cancellationToken).ConfigureAwait(false);
        // LinkMissionAsync does nothing when missionId is null, so directives outside a mission
        // still journal but link nowhere.
        await LinkMissionAsync(
            missionId,
            journalIds: [journalEntry.EntryId],
            reasoningSessionIds: [workingMemory.SessionId],
            cancellationToken: cancellationToken).ConfigureAwait(false);
        await RebuildProjectMemoryAsync(organizationId, engineerId, cancellationToken).ConfigureAwait(false);
        // Execution requests, the next action and readiness pass through only when the assignment
        // state is "active" or "none-assigned". Any other state returns no requests, a fixed
        // instruction, and the state text itself as readiness.
        return new DirectiveExchange(
            directive,
            response,
            workingMemory,
            telemetry,
            workingMemory.AssignmentState is "active" or "none-assigned"
                ? result.ExecutionRequests ?? []
                : [],
            workingMemory.AssignmentState is "active" or "none-assigned"
                ? result.RecommendedNextAction?.Trim() ?? string.Empty
                : "Resolve the current rules or explicit restriction before execution.",
            workingMemory.AssignmentState is "active" or "none-assigned"
                ? result.Readiness?.Trim() ?? string.Empty
                : workingMemory.AssignmentState);
    }

    /// <summary>
    /// Convenience overload with no project, Normal priority and one default acceptance criterion.
    /// The objective becomes the mission description.
    /// </summary>
    public Task<EngineerMission> AssignMissionAsync(
        Guid organizationId,
        Guid engineerId,
        string title,
        string objective,
        CancellationToken cancellationToken = default)
    {
        return AssignMissionAsync(new MissionAssignment(
            organizationId,
            engineerId,
            string.Empty,
            title,
            MissionPriority.Normal,
            objective,
            ["Mission outcome reviewed by the Engineering Director"]),
            cancellationToken);
    }

    public async Task<EngineerMission> AssignMissionAsync(
        MissionAssignment assignment,
        CancellationToken cancellationToken = default)
    {
        // Title and description must both be non-blank, because both are trimmed into the stored
        // mission.
        if (string.IsNullOrWhiteSpace(assignment.Title) || string.IsNullOrWhiteSpace(assignment.Description))
        {
            throw new ArgumentException("Mission title and description are required.");
        }

        var now = DateTimeOffset.UtcNow;
        // New missions start Queued at version 1 with no completion time. The description is
        // stored a second time in the field the state-change path later treats as the current
        // reason.
        var mission = new EngineerMission(
            Guid.NewGuid(),
            assignment.OrganizationId,
            assignment.EngineerId,
            assignment.Title.Trim(),
            assignment.Description.Trim(),
            MissionState.Queued,
            now,
            now,
            null,
            1,
            assignment.Project.Trim(),
            assignment.Priority,
            assignment.Description.Trim(),
            assignment.AcceptanceCriteria
                .Where(static value => !string.IsNullOrWhiteSpace(value))
                .Select(static value => value.Trim())
                .ToArray(),
            AffectedModules: assignment.AffectedModuleIds?.Distinct().ToArray()
                ?? (assignment.PrimaryModuleId is { } primaryModuleId ? [primaryModuleId] : []),
            PrimaryModuleId: assignment.PrimaryModuleId);
        // The mission is saved first so the linking step below can find it. Linking saves it
        // again, so a new mission ends at version 2.
        await _missionStore.UpsertMissionAsync(mission, cancellationToken).ConfigureAwait(false);

        var timelineId = Guid.NewGuid();
        await _timelineStore.AppendTimelineAsync(new EngineerTimelineEntry(
            timelineId,
            mission.OrganizationId,
            mission.EngineerId,
            TimelineEntryType.MissionChange,
            $"Mission assigned: {mission.Title}",
            mission.Description,
            "desktop:engineering-director",
            mission.MissionId,
            now), cancellationToken).ConfigureAwait(false);
        var journalEntry = new EngineeringJournalEntry(
            Guid.NewGuid(),
            mission.OrganizationId,
            mission.EngineerId,
            mission.MissionId,
            "Mission",
            "Mission assigned",
            $"{mission.Title} ({mission.Priority}) - {mission.Description}",
            "Engineering Director",
            now);
        await _journal.AppendAsync(journalEntry, cancellationToken).ConfigureAwait(false);
        // The acceptance count is taken after blank criteria were removed. Three criteria with one
        // blank are reported as 2.
        await AppendFactAsync(Guid.NewGuid(), mission.OrganizationId, mission.EngineerId, mission.MissionId,
            EngineeringFactType.MissionCreated, "Mission assigned: " + mission.Title,
            $"Project: {mission.Project}; Priority: {mission.Priority}; Acceptance criteria: {mission.Criteria.Count}.",
            timelineId, now, cancellationToken).ConfigureAwait(false);
        await LinkMissionAsync(
            mission.MissionId,
            journalIds: [journalEntry.EntryId],
            cancellationToken: cancellationToken).ConfigureAwait(false);
        await RebuildProjectMemoryAsync(mission.OrganizationId, mission.EngineerId, cancellationToken).ConfigureAwait(false);
        // The mission is read back so the caller sees the linked ids and bumped version. The local
        // copy is returned only if the store cannot find it.
        return await _missionStore.GetMissionAsync(mission.MissionId, cancellationToken).ConfigureAwait(false) ?? mission;
    }

    /// <summary>
    /// Applies one checked state change and records it in the timeline, journal and facts. Each
    /// transition bumps the version twice, once here and once while linking: version 3 becomes 5.
    /// </summary>
    public async Task<EngineerMission> TransitionMissionAsync(
        Guid missionId,
        MissionState state,
        string reason,
        CancellationToken cancellationToken = default)
    {
        var current = await _missionStore.GetMissionAsync(missionId, cancellationToken).ConfigureAwait(false)
            ?? throw new KeyNotFoundException($"Mission {missionId} does not exist.");
        // Charter missions are refused before the transition table is consulted, whatever state is
        // requested.
        if (MissionAuthority.IsCharter(current))
        {
            throw new InvalidOperationException(
                "A permanent ownership charter cannot execute as a mission. Create a bounded assignment.");
        }

        // Requesting the current state is allowed, so repeating a transition succeeds and still
        // writes new records.
        if (!CanTransition(current.State, state))
        {
            throw new InvalidOperationException($"Mission cannot move from {current.State} to {state}.");
        }

        var now = DateTimeOffset.UtcNow;
        // StartedAt keeps the first start across Blocked and review cycles. CompletedAt is set
        // only on Done and otherwise carried over, so it stays set after Done moves to Cancelled.
        var updated = current with
        {
            State = state,
            CurrentStateReason = string.IsNullOrWhiteSpace(reason) ? "Mission state updated." : reason.Trim(),
            UpdatedAt = now,
            StartedAt = state == MissionState.InProgress ? current.StartedAt ?? now : current.StartedAt,
            CompletedAt = state == MissionState.Done ? now : current.CompletedAt,
            Version = current.Version + 1
        };
        await _missionStore.UpsertMissionAsync(updated, cancellationToken).ConfigureAwait(false);

        // Completion is recorded as a Deployment entry, and every other state change as
        // MissionChange.
        var type = state == MissionState.Done ? TimelineEntryType.Deployment : TimelineEntryType.MissionChange;
        var timelineId = Guid.NewGuid();
        var details = string.IsNullOrWhiteSpace(reason) ? "Mission state updated." : reason.Trim();
        await _timelineStore.AppendTimelineAsync(new EngineerTimelineEntry(
            timelineId,
            current.OrganizationId,
            current.EngineerId,
            type,
            $"{current.Title}: {Display(state)}",
            details,
            "desktop:mission-queue",
            missionId,
            now), cancellationToken).ConfigureAwait(false);
        var journalEntry = new EngineeringJournalEntry(
            Guid.NewGuid(),
            current.OrganizationId,
            current.EngineerId,
            missionId,
            "Mission",
            $"Mission moved to {Display(state)}",
            details,
            "Operational workflow",
            now);
        await _journal.AppendAsync(journalEntry, cancellationToken).ConfigureAwait(false);
        // The fact type comes from the target state, and the timeline entry above serves as its
        // source event.
        await AppendFactAsync(Guid.NewGuid(), current.OrganizationId, current.EngineerId, missionId,
            FactForState(state), $"{current.Title}: {Display(state)}", details, timelineId, now, cancellationToken).ConfigureAwait(false);
        await LinkMissionAsync(
            missionId,
            journalIds: [journalEntry.EntryId],
            cancellationToken: cancellationToken).ConfigureAwait(false);
        await RebuildProjectMemoryAsync(current.OrganizationId, current.EngineerId, cancellationToken).ConfigureAwait(false);
        return await _missionStore.GetMissionAsync(missionId, cancellationToken).ConfigureAwait(false) ?? updated;
    }

    /// <summary>
    /// Records a director review of a mission that is ready for review, then moves it forward or
    /// sends it back through TransitionMissionAsync.
    /// </summary>
    public async Task ReviewMissionAsync(
        Guid missionId,
        ReviewDisposition disposition,
        string feedback,
        CancellationToken cancellationToken = default)
    {
        var mission = await _missionStore.GetMissionAsync(missionId, cancellationToken).ConfigureAwait(false)
            ?? throw new KeyNotFoundException($"Mission {missionId} does not exist.");
        // Reviews are accepted only in InReview, which guarantees that both follow-up transitions
        // below pass the transition table.
        if (mission.State != MissionState.InReview)
        {
            throw new InvalidOperationException("Only review-ready missions can be reviewed.");
        }

        var summary = disposition switch
        {
            ReviewDisposition.Accepted => "Work approved",
            ReviewDisposition.Rejected => "Work rejected",
            ReviewDisposition.RedirectionRequired => "Mission redirected",
            ReviewDisposition.ChangesRequested => "Changes requested",
            _ => "Review recorded"
        };
        var details = string.IsNullOrWhiteSpace(feedback) ? "No additional review notes." : feedback.Trim();
        var now = DateTimeOffset.UtcNow;
        // One id serves as the journal entry id, the fact source and the mission's review link, so
        // the three records point at the same review.
        var reviewId = Guid.NewGuid();
        var journalEntry = new EngineeringJournalEntry(
            reviewId,
            mission.OrganizationId,
            mission.EngineerId,
            missionId,
            "Review",
            summary,
            details,
            "Engineering Director",
            now);
        await _journal.AppendAsync(journalEntry, cancellationToken).ConfigureAwait(false);
        await _timelineStore.AppendTimelineAsync(new EngineerTimelineEntry(
            Guid.NewGuid(),
            mission.OrganizationId,
            mission.EngineerId,
            TimelineEntryType.Review,
            $"Review: {summary}",
            details,
            "engineering-journal",
            missionId,
            now), cancellationToken).ConfigureAwait(false);
        // Acceptance becomes Approval and a redirection becomes Dependency. Every other
        // disposition, rejection included, is recorded as ReviewOutcome.
        await AppendFactAsync(Guid.NewGuid(), mission.OrganizationId, mission.EngineerId, missionId,
            disposition == ReviewDisposition.Accepted ? EngineeringFactType.Approval :
            disposition == ReviewDisposition.RedirectionRequired ? EngineeringFactType.Dependency :
            EngineeringFactType.ReviewOutcome,
            summary, details, reviewId, now, cancellationToken).ConfigureAwait(false);
        await LinkMissionAsync(
            missionId,
            journalIds: [journalEntry.EntryId],
            reviewIds: [reviewId],
            cancellationToken: cancellationToken).ConfigureAwait(false);
        // Only acceptance completes the mission; every other disposition returns it to InProgress.
        // The feedback becomes the transition reason, and that transition writes its own records
        // and rebuilds memory.
        await TransitionMissionAsync(missionId, disposition == ReviewDisposition.Accepted ? MissionState.Done : MissionState.InProgress, details, cancellationToken).ConfigureAwait(false);
    }
    /// <summary>
    /// Moving to InReview passes the transition table only from InProgress or from InReview itself.
    /// </summary>
    public Task<EngineerMission> RequestReviewAsync(Guid missionId, string evidence, CancellationToken cancellationToken = default) =>
        TransitionMissionAsync(missionId, MissionState.InReview, evidence, cancellationToken);

    /// <summary>
    /// Logs an engineer's progress or question against a mission. A blocker also moves the mission
    /// to Blocked when the transition table allows it.
    /// </summary>
    public async Task RecordEngineerUpdateAsync(
        Guid missionId,
        EngineerUpdateKind kind,
        string content,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            throw new ArgumentException("An engineering update cannot be empty.", nameof(content));
        }

        var mission = await _missionStore.GetMissionAsync(missionId, cancellationToken).ConfigureAwait(false)
            ?? throw new KeyNotFoundException($"Mission {missionId} does not exist.");
        var now = DateTimeOffset.UtcNow;
        var update = content.Trim();
        // Every update kind is logged as a Review timeline entry. Any kind other than Progress,
        // blockers included, gets the clarification title.
        await _timelineStore.AppendTimelineAsync(new EngineerTimelineEntry(
            Guid.NewGuid(),
            mission.OrganizationId,
            mission.EngineerId,
            TimelineEntryType.Review,
            kind == EngineerUpdateKind.Progress ? "Engineer progress report" : "Clarification requested from Engineering Director",
            update,
            "engineer-work-session",
            missionId,
            now), cancellationToken).ConfigureAwait(false);
        var journalEntry = new EngineeringJournalEntry(
            Guid.NewGuid(),
            mission.OrganizationId,
            mission.EngineerId,
            missionId,
            kind == EngineerUpdateKind.Progress ? "Progress" : "Clarification",
            kind == EngineerUpdateKind.Progress ? "Engineer progress report" : "Clarification requested from Engineering Director",
            update,
            "Engineer",
            now);
        await _journal.AppendAsync(journalEntry, cancellationToken).ConfigureAwait(false);
        await LinkMissionAsync(
            missionId,
            journalIds: [journalEntry.EntryId],
            cancellationToken: cancellationToken).ConfigureAwait(false);

        // The InProgress and InReview guard matches the sources allowed to enter Blocked, so a
        // blocker on a queued mission is only logged. Either branch ends in a memory rebuild,
        // because the transition performs its own.
        if (kind == EngineerUpdateKind.Blocker &&
            mission.State is MissionState.InProgress or MissionState.InReview)
        {
            await TransitionMissionAsync(missionId, MissionState.Blocked, update, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            await RebuildProjectMemoryAsync(mission.OrganizationId, mission.EngineerId, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Records a decision made during mission work. Unlike updates, it also writes a verified
    /// Decision fact.
    /// </summary>
    public async Task RecordEngineeringDecisionAsync(
        Guid missionId,
        string title,
        string details,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(title) || string.IsNullOrWhiteSpace(details))
        {
            throw new ArgumentException("Decision title and details are required.");
        }

        var mission = await _missionStore.GetMissionAsync(missionId, cancellationToken).ConfigureAwait(false)
            ?? throw new KeyNotFoundException($"Mission {missionId} does not exist.");
        var now = DateTimeOffset.UtcNow;
        // The decision id is the timeline entry's own id, so the fact source and the mission's
        // decision link both point at that entry.
        var decisionId = Guid.NewGuid();
        await _timelineStore.AppendTimelineAsync(new EngineerTimelineEntry(
            decisionId,
            mission.OrganizationId,
            mission.EngineerId,
            TimelineEntryType.Decision,
            title.Trim(),
            details.Trim(),
            "engineer-work-session",
            missionId,
            now), cancellationToken).ConfigureAwait(false);
        var journalEntry = new EngineeringJournalEntry(
            Guid.NewGuid(),
            mission.OrganizationId,
            mission.EngineerId,
            missionId,
            "Decision",
            title.Trim(),
            details.Trim(),
            "Engineer",
            now);
        await _journal.AppendAsync(journalEntry, cancellationToken).ConfigureAwait(false);
        await AppendFactAsync(Guid.NewGuid(), mission.OrganizationId, mission.EngineerId, missionId, EngineeringFactType.Decision, title.Trim(), details.Trim(), decisionId, now, cancellationToken).ConfigureAwait(false);
        await LinkMissionAsync(
            missionId,
            decisionIds: [decisionId],
            journalIds: [journalEntry.EntryId],
            cancellationToken: cancellationToken).ConfigureAwait(false);
        await RebuildProjectMemoryAsync(mission.OrganizationId, mission.EngineerId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Promotes director-supplied evidence into a VerifiedKnowledge fact tied to the mission, with
    /// a Milestone timeline entry as its source.
    /// </summary>
    public async Task PromoteKnowledgeAsync(
        Guid missionId,
        string title,
        string verifiedEvidence,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(title) || string.IsNullOrWhiteSpace(verifiedEvidence))
        {
            throw new ArgumentException("Knowledge title and verified evidence are required.");
        }

        var mission = await _missionStore.GetMissionAsync(missionId, cancellationToken).ConfigureAwait(false)
            ?? throw new KeyNotFoundException($"Mission {missionId} does not exist.");
        var now = DateTimeOffset.UtcNow;
        var timelineId = Guid.NewGuid();
        await _timelineStore.AppendTimelineAsync(new EngineerTimelineEntry(
            timelineId,
            mission.OrganizationId,
            mission.EngineerId,
            TimelineEntryType.Milestone,
            title.Trim(),
            verifiedEvidence.Trim(),
            "explicit-knowledge-promotion",
            missionId,
            now), cancellationToken).ConfigureAwait(false);
        var journalEntry = new EngineeringJournalEntry(
            Guid.NewGuid(),
            mission.OrganizationId,
            mission.EngineerId,
            missionId,
            "Knowledge Promotion",
            title.Trim(),
            verifiedEvidence.Trim(),
            "Engineering Director",
            now);
        await _journal.AppendAsync(journalEntry, cancellationToken).ConfigureAwait(false);
        await AppendFactAsync(Guid.NewGuid(), mission.OrganizationId, mission.EngineerId, missionId, EngineeringFactType.VerifiedKnowledge, title.Trim(), verifiedEvidence.Trim(), timelineId, now, cancellationToken).ConfigureAwait(false);
        await LinkMissionAsync(
            missionId,
            journalIds: [journalEntry.EntryId],
            cancellationToken: cancellationToken).ConfigureAwait(false);
        await RebuildProjectMemoryAsync(mission.OrganizationId, mission.EngineerId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Replaces the working session with the new state and logs the change. The mission state is
    /// left untouched.
    /// </summary>
    public async Task<EngineerWorkingSession> SetWorkingSessionAsync(Guid organizationId, Guid engineerId, WorkingSessionState state, CancellationToken cancellationToken = default)
    {
        var now = DateTimeOffset.UtcNow;
        var current = await _sessionStore.GetSessionAsync(engineerId, cancellationToken).ConfigureAwait(false);
        // The start time resets when there was no session or the previous one was Offline or
        // SessionEnded. Otherwise it carries over, so moving between active states keeps the
        // original start.
        var session = new EngineerWorkingSession(engineerId, organizationId, state,
            current?.State is null or WorkingSessionState.Offline or WorkingSessionState.SessionEnded ? now : current.StartedAt, now);
        await _sessionStore.SaveSessionAsync(session, cancellationToken).ConfigureAwait(false);
        await _timelineStore.AppendTimelineAsync(new EngineerTimelineEntry(Guid.NewGuid(), organizationId, engineerId, TimelineEntryType.Review,
            "Working session: " + Display(state), "Working-session state changed independently of Presence and Health.", "engineer-work-session", null, now), cancellationToken).ConfigureAwait(false);
        await RebuildProjectMemoryAsync(organizationId, engineerId, cancellationToken).ConfigureAwait(false);
        return session;
    }

    /// <summary>
    /// Assembles the briefing from stored missions only; charters are excluded and no AI call is
    /// made.
    /// </summary>
    public async Task<DailyBriefing> GetDailyBriefingAsync(Guid engineerId, string engineerDisplayName, CancellationToken cancellationToken = default)
    {
        var missions = (await _missionStore.GetMissionsAsync(engineerId, true, cancellationToken).ConfigureAwait(false))
            .Where(static m => !MissionAuthority.IsCharter(m))
            .ToArray();
        // Recent work lists the three latest completions by completion time. Blocked missions are
        // taken as the first three in store order.
        var recent = missions.Where(m => m.State == MissionState.Done).OrderByDescending(m => m.CompletedAt).Take(3).Select(m => m.Title).ToArray();
        var waiting = missions.Where(m => m.State == MissionState.Blocked).Take(3).ToArray();
        // The focus mission is the first review-ready mission, else the first in progress, else
        // the first planned or queued.
        var current = missions.FirstOrDefault(m => m.State == MissionState.InReview) ?? missions.FirstOrDefault(m => m.State == MissionState.InProgress) ?? missions.FirstOrDefault(m => m.State is MissionState.Planned or MissionState.Queued);
        // The greeting uses local server time: an hour below 12 gives morning, below 18 afternoon,
        // else evening. So 17:59 is afternoon and 18:00 is evening.
        var greeting = DateTime.Now.Hour < 12 ? "Good morning, Engineering Director." : DateTime.Now.Hour < 18 ? "Good afternoon, Engineering Director." : "Good evening, Engineering Director.";
        return new DailyBriefing(engineerId, greeting,
            recent.Length == 0 ? ["No completed mission has been recorded yet."] : recent,
            waiting.Length == 0 ? ["Nothing is waiting on you."] : waiting.Select(m => m.Title).ToArray(),
            waiting.Length == 0 ? ["No known blocker is recorded."] : waiting.Select(m => m.CurrentStateReason ?? "Legacy mission: retrieve the linked mission transition evidence for the unresolved question.").ToArray(),
            current is null ? $"Set {engineerDisplayName}'s next mission." : $"Keep {current.Title} moving before opening another mission.",
            DateTimeOffset.UtcNow, "Verified operational briefing projection");
    }

    /// <summary>
    /// Delegates to the project-memory builder. Most write paths call this last so the snapshot
    /// reflects what they just appended.
    /// </summary>
    public async Task<OperationalMemorySnapshot> RebuildProjectMemoryAsync(
        Guid organizationId,
        Guid engineerId,
        CancellationToken cancellationToken = default)
    {
        return await _projectMemoryBuilder.BuildAsync(organizationId, engineerId, cancellationToken).ConfigureAwait(false);
    }
    /// <summary>
    /// Wraps the fact arguments into one record so callers can pass them positionally.
    /// </summary>
    private async Task AppendFactAsync(Guid factId, Guid organizationId, Guid engineerId, Guid? missionId,
        EngineeringFactType type, string title, string evidence, Guid sourceEventId, DateTimeOffset verifiedAt, CancellationToken cancellationToken)
    {
        await _intelligenceStore.AppendFactAsync(new VerifiedIntelligenceFact(factId, organizationId, engineerId, missionId, type, title, evidence, sourceEventId, verifiedAt), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Formats the journal body. An impact of ["API","Docs"] with readiness "ready" and nothing
    /// else gives "Impact: API, Docs" then "Readiness: ready", with no trailing newline.
    /// </summary>
    private static string BuildImpactJournalDetails(
        IReadOnlyList<string> impactAreas,
        IReadOnlyList<string> durableUpdates,
        string recommendedNextAction,
        string readiness)
    {
        var builder = new StringBuilder();
        builder.Append("Impact: ").AppendLine(impactAreas.Count == 0
            ? "No durable impact identified."
            : string.Join(", ", impactAreas));
        if (durableUpdates.Count > 0)
        {
            builder.AppendLine("Durable updates:");
            foreach (var update in durableUpdates)
            {
                builder.Append("- ").AppendLine(update.Trim());
            }
        }
        // The provider's next action may be null here; the blank check covers that before
        // trimming.
        if (!string.IsNullOrWhiteSpace(recommendedNextAction))
        {
            builder.Append("Recommended next action: ").AppendLine(recommendedNextAction.Trim());
        }
        builder.Append("Readiness: ").Append(string.IsNullOrWhiteSpace(readiness)
            ? "not specified"
            : readiness.Trim());
        return builder.ToString();
    }

    /// <summary>
    /// Merges newly created ids into the mission's related lists. It does nothing for a null id or
    /// a missing mission, and each real call bumps the version even when no list changes.
    /// </summary>
    private async Task LinkMissionAsync(
        Guid? missionId,
        IReadOnlyList<Guid>? decisionIds = null,
        IReadOnlyList<Guid>? journalIds = null,
        IReadOnlyList<Guid>? reasoningSessionIds = null,
        IReadOnlyList<Guid>? reviewIds = null,
        CancellationToken cancellationToken = default)
    {
        if (missionId is null)
        {
            return;
        }

        var current = await _missionStore.GetMissionAsync(missionId.Value, cancellationToken).ConfigureAwait(false);
        if (current is null)
        {
            return;
        }

        var updated = current with
        {
            RelatedEngineeringDecisions = Merge(current.EngineeringDecisionIds, decisionIds),
            RelatedJournalEntries = Merge(current.JournalEntryIds, journalIds),
            RelatedReasoningSessions = Merge(current.ReasoningSessionIds, reasoningSessionIds),
            RelatedReviews = Merge(current.ReviewIds, reviewIds),
            UpdatedAt = DateTimeOffset.UtcNow,
            Version = current.Version + 1
        };
        await _missionStore.UpsertMissionAsync(updated, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A null list leaves the existing one untouched. Otherwise the ids are appended and repeats
    /// removed, so adding an id already present changes nothing.
    /// </summary>
    private static IReadOnlyList<Guid> Merge(IReadOnlyList<Guid> current, IReadOnlyList<Guid>? added) =>
        added is null ? current : current.Concat(added).Distinct().ToArray();
    /// <summary>
    /// Allowed moves: Queued→Planned, Planned→InProgress, InProgress→Blocked or InReview,
    /// Blocked→InProgress, InReview→InProgress, Blocked or Done, and Done→Cancelled. Cancel is also
    /// allowed from Queued, Planned, InProgress and Blocked. Every other move fails except staying
    /// put, so Queued→InProgress is refused and Cancelled can only repeat itself.
    /// </summary>
    private static bool CanTransition(MissionState from, MissionState to) => from == to || (from, to) switch
    {
        (MissionState.Queued, MissionState.Planned or MissionState.Cancelled) => true,
        (MissionState.Planned, MissionState.InProgress or MissionState.Cancelled) => true,
        (MissionState.InProgress, MissionState.Blocked or MissionState.InReview or MissionState.Cancelled) => true,
        (MissionState.Blocked, MissionState.InProgress or MissionState.Cancelled) => true,
        (MissionState.InReview, MissionState.InProgress or MissionState.Blocked or MissionState.Done) => true,
        (MissionState.Done, MissionState.Cancelled) => true,
        _ => false
    };

    /// <summary>
    /// States without a dedicated fact type, such as Cancelled, fall back to a generic state-change
    /// fact.
    /// </summary>
    private static EngineeringFactType FactForState(MissionState state) => state switch
    {
        MissionState.Queued => EngineeringFactType.MissionCreated,
        MissionState.Planned => EngineeringFactType.MissionPlanned,
        MissionState.InProgress => EngineeringFactType.MissionStarted,
        MissionState.Blocked => EngineeringFactType.Block,
        MissionState.InReview => EngineeringFactType.ReviewRequest,
        MissionState.Done => EngineeringFactType.Completion,
        _ => EngineeringFactType.MissionStateChange
    };
    /// <summary>
    /// Only three states get custom wording; the rest print their enum names, so Done shows as
    /// "Done".
    /// </summary>
    private static string Display(MissionState state) => state switch
    {
        MissionState.InProgress => "In Progress",
        MissionState.Blocked => "Waiting on Engineering Director",
        MissionState.InReview => "Review Ready",
        _ => state.ToString()
    };
    private static string Display(WorkingSessionState state) => state.ToString();

    /// <summary>
    /// Rejects provider replies that break size, content, token, timing or request limits. Any
    /// failure throws InvalidDataException, which the caller records as a failed reasoning session.
    /// </summary>
    private static void ValidateReasoningResponse(
        AIReasoningResult result,
        DateTimeOffset startedAt)
    {
        if (string.IsNullOrWhiteSpace(result.Response))
        {
            throw new InvalidDataException("The AI provider returned an empty reasoning response.");
        }

        // The response may hold at most 32768 characters and no null character.
        if (result.Response.Length > 32768 ||
            result.Response.Contains('\0'))
        {
            throw new InvalidDataException("The AI provider returned an invalid reasoning payload.");
        }

        if (result.InputTokens < 0 || result.OutputTokens < 0)
        {
            throw new InvalidDataException("The AI provider returned invalid token telemetry.");
        }

        // The completion time must not precede the start and may lie at most one minute ahead of
        // the current UTC time.
        if (result.CompletedAt < startedAt ||
            result.CompletedAt > DateTimeOffset.UtcNow.AddMinutes(1))
        {
            throw new InvalidDataException("The AI provider returned an invalid completion time.");
        }

        // A null request list counts as empty, and more than eight Spark requests in one cycle are
        // refused.
        var requests = result.ExecutionRequests ?? [];
        if (requests.Count > 8)
        {
            throw new InvalidDataException("The AI provider requested too many Spark operations in one reasoning cycle.");
        }

        foreach (var request in requests)
        {
            // Each request needs a non-blank hint, kind, directory and purpose within length
            // limits. It may carry at most 128 non-null arguments of up to 8192 characters each,
            // and a timeout from 1 to 3600 seconds.
            if (string.IsNullOrWhiteSpace(request.SparkHint) ||
                request.SparkHint.Length > 200 ||
                string.IsNullOrWhiteSpace(request.Kind) ||
                request.Kind.Length > 32 ||
                string.IsNullOrWhiteSpace(request.WorkingDirectory) ||
                request.WorkingDirectory.Length > 1024 ||
                string.IsNullOrWhiteSpace(request.Purpose) ||
                request.Purpose.Length > 1000 ||
                request.Executable.Length > 512 ||
                request.Arguments.Count > 128 ||
                request.Arguments.Any(argument => argument is null || argument.Length > 8192) ||
                request.TimeoutSeconds is < 1 or > 3600)
            {
                throw new InvalidDataException(
                    "The AI provider returned an invalid Spark execution request.");
            }
        }
    }

    /// <summary>
    /// Derives a deterministic Guid from the SHA-256 hash of the engineer id in 32-digit "N" form,
    /// a colon and the label. The same pair always yields the same id, and only the first 16 of the
    /// 32 hash bytes are used, the size a Guid requires.
    /// </summary>
    private static Guid StableId(Guid engineerId, string value)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes($"{engineerId:N}:{value}"));
        return new Guid(bytes.AsSpan(0, 16));
    }
}
