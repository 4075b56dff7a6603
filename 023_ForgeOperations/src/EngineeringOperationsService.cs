/*
 * Loads reference missions from JSON seed files and adapts the engineer kernel and the operational
 * stores to the interfaces the rest of the program uses. The operations service forwards every
 * call to the kernel. The two providers turn stored facts and memory snapshots into read models.
 * Seeding initializes storage, then handles each seed file in a fixed order. For each file whose
 * mission is new, it saves the mission, appends a timeline note, records a fact that points back
 * to that note, and rebuilds the engineer's project memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Forge.Domain;
using Forge.EngineeringIntelligence.Abstractions;
using Forge.EngineerRegistry.Abstractions;
using Forge.Memory.Abstractions;
using Forge.Operations.Abstractions;
using Forge.OrganizationRegistry.Abstractions;

namespace Forge.Operations;

/// <summary>
/// Each member passes its arguments unchanged to the kernel and returns the kernel's task, so
/// results, validation and exceptions all come from the kernel.
/// </summary>
public sealed class EngineeringOperationsService : IEngineeringOperationsService
{
    readonly IEngineerKernel Kernel;
    public EngineeringOperationsService(IEngineerKernel kernel) => Kernel = kernel;
    public Task EnsureEngineerReadyAsync(Guid organizationId, Guid engineerId, string engineerDisplayName, string productOwnership, CancellationToken cancellationToken = default) => Kernel.EnsureEngineerReadyAsync(organizationId, engineerId, engineerDisplayName, productOwnership, cancellationToken);
    public Task<DirectiveExchange> DirectAsync(Guid organizationId, Guid engineerId, string engineerDisplayName, string content, Guid? missionId = null, CancellationToken cancellationToken = default) => Kernel.DirectAsync(organizationId, engineerId, engineerDisplayName, content, missionId, cancellationToken);
    public Task<DirectiveExchange> DirectWithConversationAsync(Guid organizationId, Guid engineerId, string engineerDisplayName, string content, IReadOnlyList<string> currentConversation, Guid? missionId = null, CancellationToken cancellationToken = default) => Kernel.DirectWithConversationAsync(organizationId, engineerId, engineerDisplayName, content, currentConversation, missionId, cancellationToken);
    public Task<DirectiveExchange> ContinueAfterExecutionAsync(Guid organizationId, Guid engineerId, string engineerDisplayName, string executionResults, IReadOnlyList<string> currentConversation, Guid? missionId = null, CancellationToken cancellationToken = default) => Kernel.ContinueAfterExecutionAsync(organizationId, engineerId, engineerDisplayName, executionResults, currentConversation, missionId, cancellationToken);
    public Task<EngineerMission> AssignMissionAsync(Guid organizationId, Guid engineerId, string title, string objective, CancellationToken cancellationToken = default) => Kernel.AssignMissionAsync(organizationId, engineerId, title, objective, cancellationToken);
    public Task<EngineerMission> AssignMissionAsync(MissionAssignment assignment, CancellationToken cancellationToken = default) => Kernel.AssignMissionAsync(assignment, cancellationToken);
    public Task<EngineerMission> TransitionMissionAsync(Guid missionId, MissionState state, string reason, CancellationToken cancellationToken = default) => Kernel.TransitionMissionAsync(missionId, state, reason, cancellationToken);
    public Task<EngineerMission> RequestReviewAsync(Guid missionId, string evidence, CancellationToken cancellationToken = default) => Kernel.RequestReviewAsync(missionId, evidence, cancellationToken);
    public Task ReviewMissionAsync(Guid missionId, ReviewDisposition disposition, string feedback, CancellationToken cancellationToken = default) => Kernel.ReviewMissionAsync(missionId, disposition, feedback, cancellationToken);
    public Task RecordEngineerUpdateAsync(Guid missionId, EngineerUpdateKind kind, string content, CancellationToken cancellationToken = default) => Kernel.RecordEngineerUpdateAsync(missionId, kind, content, cancellationToken);
    public Task RecordEngineeringDecisionAsync(Guid missionId, string title, string details, CancellationToken cancellationToken = default) => Kernel.RecordEngineeringDecisionAsync(missionId, title, details, cancellationToken);
    public Task PromoteKnowledgeAsync(Guid missionId, string title, string verifiedEvidence, CancellationToken cancellationToken = default) => Kernel.PromoteKnowledgeAsync(missionId, title, verifiedEvidence, cancellationToken);
    public Task<EngineerWorkingSession> SetWorkingSessionAsync(Guid organizationId, Guid engineerId, WorkingSessionState state, CancellationToken cancellationToken = default) => Kernel.SetWorkingSessionAsync(organizationId, engineerId, state, cancellationToken);
    public Task<DailyBriefing> GetDailyBriefingAsync(Guid engineerId, string engineerDisplayName, CancellationToken cancellationToken = default) => Kernel.GetDailyBriefingAsync(engineerId, engineerDisplayName, cancellationToken);
    public Task<OperationalMemorySnapshot> RebuildProjectMemoryAsync(Guid organizationId, Guid engineerId, CancellationToken cancellationToken = default) => Kernel.RebuildProjectMemoryAsync(organizationId, engineerId, cancellationToken);
}

/// <summary>
/// Turns stored verified facts into intelligence items and sets the severity from the fact type.
/// </summary>
public sealed class OperationalEngineeringIntelligenceProvider : IEngineeringIntelligenceProvider
{
    readonly IOperationalIntelligenceStore Intelligence;
    public OperationalEngineeringIntelligenceProvider(IOperationalIntelligenceStore intelligenceStore) => Intelligence = intelligenceStore;
    /// <summary>
    /// Passes 500 to GetFactsAsync and keeps the store's order. Failure and Lesson facts become
    /// Warning items and every other type becomes Information. FactId and VerifiedAt are carried
    /// over as the item's id and timestamp.
    /// </summary>
    public async Task<IReadOnlyList<IntelligenceItem>> GetForEngineerAsync(Guid engineerId, CancellationToken cancellationToken = default)
        => (await Intelligence.GetFactsAsync(engineerId, 500, cancellationToken).ConfigureAwait(false)).Select(fact => new IntelligenceItem(fact.FactId, engineerId, fact.Title, fact.Evidence, fact.Type is EngineeringFactType.Failure or EngineeringFactType.Lesson ? IntelligenceSeverity.Warning : IntelligenceSeverity.Information, fact.VerifiedAt)).ToArray();
}

/// <summary>
/// Turns the current memory snapshot for an engineer into a ProjectMemory value and never returns
/// null.
/// </summary>
public sealed class OperationalProjectMemoryProvider : IProjectMemoryProvider
{
    readonly IOperationalMemoryStore Memory;
    public OperationalProjectMemoryProvider(IOperationalMemoryStore memoryStore) => Memory = memoryStore;
    public async Task<ProjectMemory> GetForEngineerAsync(Guid engineerId, CancellationToken cancellationToken = default)
    {
        var snapshot = await Memory.GetCurrentAsync(engineerId, cancellationToken).ConfigureAwait(false);
        // With no snapshot yet, callers still get a value: zero fact, decision and mission counts,
        // a DateTimeOffset.MinValue timestamp and a placeholder summary.
        return snapshot is null ? new ProjectMemory(engineerId, 0, 0, 0, DateTimeOffset.MinValue, "Project Memory awaits verified engineering facts.") : new ProjectMemory(engineerId, snapshot.VerifiedFactCount, snapshot.DecisionCount, snapshot.MissionCount, snapshot.RebuiltAt, snapshot.Summary);
    }
}

/// <summary>
/// The shape of one seed file. It is read with web JSON defaults, so property names match without
/// regard to case.
/// </summary>
sealed record OperationalMissionSeed(Guid MissionId, Guid OrganizationId, Guid EngineerId, string Project, string Title, MissionPriority Priority, string Description, IReadOnlyList<string> AcceptanceCriteria, MissionState State);

public sealed class OperationalSeedService : IOperationalSeedService
{
    /// <summary>
    /// The string enum converter lets seed files give Priority and State by name, such as "Active".
    /// </summary>
    static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() } };
    readonly IOperationsInitializer Initializer;
    readonly IMissionStore Missions;
    readonly IEngineerTimelineStore Timeline;
    readonly IOperationalIntelligenceStore Intelligence;
    /// <summary>
    /// Used only to rebuild project memory after each mission is added.
    /// </summary>
    readonly IEngineeringOperationsService Operations;

    public OperationalSeedService(IOperationsInitializer initializer, IMissionStore missionStore, IEngineerTimelineStore timelineStore, IOperationalIntelligenceStore intelligenceStore, IEngineeringOperationsService operationsService)
    {
        Initializer = initializer;
        Missions = missionStore;
        Timeline = timelineStore;
        Intelligence = intelligenceStore;
        Operations = operationsService;
    }

    /// <summary>
    /// Returns how many missions were newly added. Running it again over the same directory adds
    /// nothing, because missions that already exist are skipped.
    /// </summary>
    public async Task<int> EnsureSeededAsync(string seedDirectory, CancellationToken cancellationToken = default)
    {
        // Initialization runs first, even when the directory turns out to be missing, so the
        // stores are ready before any lookup or write.
        await Initializer.InitializeAsync(cancellationToken).ConfigureAwait(false);
        // A missing seed directory is not an error; nothing is added and 0 is returned.
        if (!Directory.Exists(seedDirectory)) return 0;
        int added = 0;
        // Ordinal sorting makes the processing order fixed. For example, "B.forgemission.json"
        // comes before "a.forgemission.json" because uppercase letters sort first.
        foreach (var path in Directory.EnumerateFiles(seedDirectory, "*.forgemission.json").OrderBy(value => value, StringComparer.Ordinal))
        {
            // The stream is disposed at the end of each iteration, before the next file is opened.
            await using var stream = File.OpenRead(path);
            // A file holding the JSON literal null throws InvalidDataException, while malformed
            // JSON throws from the serializer. Either one stops the loop, and missions saved from
            // earlier files stay saved.
            var seed = await JsonSerializer.DeserializeAsync<OperationalMissionSeed>(stream, JsonOptions, cancellationToken).ConfigureAwait(false) ?? throw new InvalidDataException($"Operational mission seed {path} is invalid.");
            // A mission whose id already exists is skipped completely, so it gets no new timeline
            // note and no new fact.
            if (await Missions.GetMissionAsync(seed.MissionId, cancellationToken).ConfigureAwait(false) is not null) continue;
            // One timestamp is shared by the mission, the timeline entry and the fact, so they
            // line up exactly.
            var now = DateTimeOffset.UtcNow;
            // now fills two timestamp positions, plus a third only when the seed is Active; other
            // states pass null there. The four Guid link lists start empty.
            var mission = new EngineerMission(seed.MissionId, seed.OrganizationId, seed.EngineerId, seed.Title, seed.Description, seed.State, now, now, null, 1, seed.Project, seed.Priority, seed.Description, seed.AcceptanceCriteria, seed.State == MissionState.Active ? now : null, Array.Empty<Guid>(), Array.Empty<Guid>(), Array.Empty<Guid>(), Array.Empty<Guid>());
            await Missions.UpsertMissionAsync(mission, cancellationToken).ConfigureAwait(false);
            // The same id names the timeline entry and is passed into the fact below, which ties
            // the fact to the note that announced the mission.
            var eventId = Guid.NewGuid();
            // The source records only the file name, not the full path.
            await Timeline.AppendTimelineAsync(new EngineerTimelineEntry(eventId, seed.OrganizationId, seed.EngineerId, TimelineEntryType.Note, "Reference mission activated: " + seed.Title, seed.Description, "configuration:" + Path.GetFileName(path), seed.MissionId, now), cancellationToken).ConfigureAwait(false);
            // Active seeds are recorded as Decision facts and all others as Recommendation facts.
            // The evidence text counts the acceptance criteria; a seed whose criteria list is
            // missing from the JSON is counted as having zero.
            await Intelligence.AppendFactAsync(new VerifiedIntelligenceFact(Guid.NewGuid(), seed.OrganizationId, seed.EngineerId, seed.MissionId, seed.State == MissionState.Active ? EngineeringFactType.Decision : EngineeringFactType.Recommendation, seed.Title, $"Configured reference mission loaded from {Path.GetFileName(path)} with {seed.AcceptanceCriteria?.Count ?? 0} acceptance criteria.", eventId, now), cancellationToken).ConfigureAwait(false);
            // Memory is rebuilt after each added seed, so three new seed files cause three
            // rebuilds. Each rebuild already includes that seed's fact.
            await Operations.RebuildProjectMemoryAsync(seed.OrganizationId, seed.EngineerId, cancellationToken).ConfigureAwait(false);
            // Only missions saved in this call are counted; skipped files do not raise the total.
            added++;
        }
        return added;
    }
}
