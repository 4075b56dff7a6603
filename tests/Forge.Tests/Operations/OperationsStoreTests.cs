using Forge.Operations.Abstractions;
using Forge.Operations.Sqlite;
using Microsoft.Data.Sqlite;

namespace Forge.Tests.Operations;

public sealed class OperationsStoreTests : IDisposable
{
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"forge-operations-{Guid.NewGuid():N}.db");
    private readonly SqliteOperationsStore _store;
    private readonly Guid _organizationId = Guid.NewGuid(), _engineerId = Guid.NewGuid();
    private readonly DateTimeOffset _now = DateTimeOffset.UtcNow;

    public OperationsStoreTests() => _store = new SqliteOperationsStore($"Data Source={_path};Cache=Shared;Foreign Keys=True");

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        File.Delete(_path);
    }

    private VerifiedIntelligenceFact Fact(EngineeringFactType type, string title, Guid source, int minute, IReadOnlyList<Guid>? supersedes = null) =>
        new(Guid.NewGuid(), _organizationId, _engineerId, null, type, title, "evidence", source, _now.AddMinutes(minute), supersedes);

    [Fact]
    public async Task MissionsTimelineAndJournalPageAsEvidenceWithinAFixedCeilingAndChunkByHash()
    {
        await _store.InitializeAsync();
        var mission = new EngineerMission(Guid.NewGuid(), _organizationId, _engineerId, "Portal login", "Fix login", MissionState.Queued, _now, _now, null, 1);
        await _store.UpsertMissionAsync(mission);
        await _store.UpsertMissionAsync(mission with { State = MissionState.InProgress, Version = 2 });
        await _store.UpsertMissionAsync(mission with { MissionId = Guid.NewGuid(), State = MissionState.Cancelled });
        Assert.Equal((MissionState.InProgress, 2), ((await _store.GetMissionAsync(mission.MissionId))!.State, Assert.Single(await _store.GetMissionsAsync(_engineerId)).Version));
        Assert.Equal(2, (await _store.GetMissionsAsync(_engineerId, includeArchived: true)).Count);

        var entry = new EngineerTimelineEntry(Guid.NewGuid(), _organizationId, _engineerId, TimelineEntryType.Directive, "Directive", "Fix login", "hammer", mission.MissionId, _now);
        await _store.AppendTimelineAsync(entry);
        await _store.AppendTimelineAsync(entry with { Title = "repeat" });
        await _store.AppendTimelineAsync(entry with { EntryId = Guid.NewGuid(), Title = "Later", OccurredAt = _now.AddMinutes(1) });
        Assert.Equal(["Later", "Directive"], (await _store.GetTimelineAsync(_engineerId)).Select(item => item.Title));

        for (var i = 0; i < 25; i++)
            await _store.AppendAsync(new EngineeringJournalEntry(Guid.NewGuid(), _organizationId, _engineerId, null, "Note", $"Entry {i}", new string('x', 1500), "Ada", _now.AddSeconds(i)));
        var first = await _store.GetEvidencePageAsync(_organizationId, _engineerId, "journal");
        await _store.AppendAsync(new EngineeringJournalEntry(Guid.NewGuid(), _organizationId, _engineerId, null, "Note", "After the first page", "", "Ada", _now.AddHours(1)));
        var second = await _store.GetEvidencePageAsync(_organizationId, _engineerId, "journal", ceiling: first.Ceiling, after: first.NextAfter);
        Assert.Equal((20, "Entry 24", 5, "Entry 0", null), (first.Records.Count, first.Records[0].Title, second.Records.Count, second.Records[^1].Title, second.NextAfter));
        await Assert.ThrowsAsync<ArgumentException>(() => _store.GetEvidencePageAsync(_organizationId, _engineerId, "journal", after: 3));

        var reference = first.Records[0];
        var chunk = await _store.GetEvidenceChunkAsync(_organizationId, _engineerId, "journal", reference.RecordId, reference.Sha256, 1000);
        Assert.Equal((1000, (int?)null, reference.TotalCharacters - 1000), (chunk!.Offset, chunk.NextOffset, chunk.Text.Length));
        await Assert.ThrowsAsync<InvalidOperationException>(() => _store.GetEvidenceChunkAsync(_organizationId, _engineerId, "journal", reference.RecordId, "stale"));
        Assert.Null(await _store.GetEvidenceChunkAsync(_organizationId, Guid.NewGuid(), "journal", reference.RecordId, reference.Sha256));
    }

    [Fact]
    public async Task WorkingFactsDropSupersededOnesAndSnapshotsAndAuthorityReviewsReadNewestFirst()
    {
        await _store.InitializeAsync();
        var connectJournal = new EngineeringJournalEntry(Guid.NewGuid(), _organizationId, _engineerId, null, "Progress", "Deployed", "", "Ada through Forge Connect", _now);
        await _store.AppendAsync(connectJournal);
        var old = Fact(EngineeringFactType.Decision, "Use Postgres", Guid.NewGuid(), 0);
        await _store.AppendFactAsync(old);
        await _store.AppendFactAsync(Fact(EngineeringFactType.Decision, "Use SQLite", Guid.NewGuid(), 1, [old.FactId]));
        await _store.AppendFactAsync(Fact(EngineeringFactType.Progress, "Deployed", connectJournal.EntryId, 2));
        await _store.AppendFactAsync(Fact(EngineeringFactType.Progress, "Unattributed", Guid.NewGuid(), 3));
        var working = await _store.GetWorkingFactsAsync(_engineerId);
        Assert.Equal(["Deployed", "Use SQLite"], working.Select(fact => fact.Title));
        Assert.Equal("legacy-explicit-forge-connect-promotion", working[0].MemoryClassification);
        Assert.Equal(4, (await _store.GetFactsAsync(_engineerId)).Count);
        await Assert.ThrowsAsync<InvalidOperationException>(() => _store.AppendFactAsync(working[0]));
        await Assert.ThrowsAsync<InvalidOperationException>(() => _store.AppendFactAsync(Fact(EngineeringFactType.Decision, "Cross", Guid.NewGuid(), 4, [Guid.NewGuid()])));

        OperationalMemorySnapshot Snapshot(int version) => new(Guid.NewGuid(), _organizationId, _engineerId, version, 2, 2, 1, 1, 0, 0, $"v{version}", [], _now.AddMinutes(version));
        await _store.SaveSnapshotAsync(Snapshot(2));
        var first = Snapshot(1);
        await _store.SaveSnapshotAsync(first);
        Assert.Equal(("v2", 2), ((await _store.GetCurrentAsync(_engineerId))!.Summary, (await _store.GetHistoryAsync(_engineerId)).Count));
        await Assert.ThrowsAsync<SqliteException>(() => _store.SaveSnapshotAsync(first));

        ILegacyAuthorityReviewStore reviews = _store;
        var missionId = Guid.NewGuid();
        var approve = new LegacyAuthorityReview(Guid.NewGuid(), _engineerId, missionId, "sha", "approve-assignment", "Reviewed", "director", _now);
        await reviews.AppendAuthorityReviewAsync(approve);
        await reviews.AppendAuthorityReviewAsync(approve with { Decision = "ignored repeat" });
        await reviews.AppendAuthorityReviewAsync(approve with { ReviewId = Guid.NewGuid(), Decision = "revoke-assignment", ReviewedAt = _now.AddMinutes(1) });
        Assert.Equal(["revoke-assignment", "approve-assignment"], (await reviews.GetAuthorityReviewsAsync(_engineerId)).Select(review => review.Decision));
        Assert.Empty(await reviews.GetAuthorityReviewsAsync(Guid.NewGuid()));
    }
}
