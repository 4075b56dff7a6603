/*
 * Gathers an engineer's verified facts, missions, up to 500 journal entries, up to 500 timeline
 * entries and the currently stored memory snapshot. It condenses them into counts, a one-sentence
 * summary and the eight most recently verified fact titles. A SHA-256 hash of the serialized facts
 * and missions fingerprints that context. If every derived field matches the stored snapshot, the
 * stored snapshot is returned as is; otherwise a new snapshot with the next version number is
 * saved and returned.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Forge.Operations.Abstractions;

namespace Forge.Operations;

public sealed class ProjectMemoryBuilder : IProjectMemoryBuilder
{
    private IMissionStore _missionStore;
    private IOperationalIntelligenceStore _intelligenceStore;
    private IEngineeringJournal _journal;
    private IEngineerTimelineStore _timelineStore;
    private IOperationalMemoryStore _memoryStore;
    public ProjectMemoryBuilder(IMissionStore missionStore, IOperationalIntelligenceStore intelligenceStore, IEngineeringJournal journal, IEngineerTimelineStore timelineStore, IOperationalMemoryStore memoryStore)
    {
        _missionStore = missionStore;
        _intelligenceStore = intelligenceStore;
        _journal = journal;
        _timelineStore = timelineStore;
        _memoryStore = memoryStore;
    }
    public async Task<OperationalMemorySnapshot> BuildAsync(Guid organizationId, Guid engineerId, CancellationToken cancellationToken = default)
    {
        // Materialized once because the facts are counted, ordered and serialized below.
        VerifiedIntelligenceFact[] facts = (await _intelligenceStore.GetWorkingFactsAsync(engineerId, cancellationToken).ConfigureAwait(false)).ToArray();
        IReadOnlyList<EngineerMission> missions = await _missionStore.GetMissionsAsync(engineerId, true, cancellationToken).ConfigureAwait(false);
        IReadOnlyList<EngineeringJournalEntry> journalEntries = await _journal.GetEntriesAsync(engineerId, 500, cancellationToken).ConfigureAwait(false);
        IReadOnlyList<EngineerTimelineEntry> timeline = await _timelineStore.GetTimelineAsync(engineerId, 500, cancellationToken).ConfigureAwait(false);
        OperationalMemorySnapshot? current = await _memoryStore.GetCurrentAsync(engineerId, cancellationToken).ConfigureAwait(false);
        int decisionCount = facts.Count(fact => fact.Type == EngineeringFactType.Decision);
        int reviewCount = journalEntries.Count(entry => entry.Category == "Review");
        // Takes the most recently updated mission still in Planning, Executing or Verifying; null
        // when none is, which switches the summary to its history wording.
        EngineerMission? activeMission = missions.OrderByDescending(mission => mission.UpdatedAt)
            .FirstOrDefault(mission => mission.State is MissionState.Planning or MissionState.Executing or MissionState.Verifying);
        int completedMissionCount = missions.Count(mission => mission.State == MissionState.Completed);
        string summary = activeMission is null
            ? $"{facts.Length} verified facts, {decisionCount} approved engineering decisions, and {completedMissionCount} completed missions preserve this engineer's history."
            : $"Current mission: {activeMission.Title}. Permanent memory contains {facts.Length} verified facts, {decisionCount} engineering decisions, {missions.Count} missions, and {reviewCount} review outcomes.";
        // Titles of the eight newest facts by verification time; fewer if fewer facts exist.
        string[] recentFacts = facts.OrderByDescending(fact => fact.VerifiedAt).Take(8).Select(fact => fact.Title).ToArray();
        string contextJson = JsonSerializer.Serialize(new
        {
            Facts = facts,
            Missions = missions
        });
        // Only facts and missions feed the hash, so journal and timeline changes are caught solely
        // through their counts in the comparison below.
        string contextHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(contextJson)));
        // Any single mismatch, including a changed summary text or recent-fact order, causes a new
        // snapshot to be written.
        if (current is not null
            && current.ContextHash == contextHash
            && current.Summary == summary
            && current.RecentVerifiedFacts.SequenceEqual(recentFacts)
            && current.VerifiedFactCount == facts.Length
            && current.DecisionCount == decisionCount
            && current.MissionCount == missions.Count
            && current.JournalEntryCount == journalEntries.Count
            && current.TimelineEntryCount == timeline.Count
            && current.ReviewCount == reviewCount)
        {
            return current;
        }
        // Versions increase by one from the stored snapshot: a current version 3 yields 4, and no
        // stored snapshot yields 1.
        OperationalMemorySnapshot snapshot = new OperationalMemorySnapshot(Guid.NewGuid(), organizationId, engineerId, (current?.Version ?? 0) + 1, facts.Length, decisionCount, missions.Count, journalEntries.Count, timeline.Count, reviewCount, summary, recentFacts, DateTimeOffset.UtcNow, contextHash);
        await _memoryStore.SaveSnapshotAsync(snapshot, cancellationToken).ConfigureAwait(false);
        return snapshot;
    }
}
