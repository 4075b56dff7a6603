/*
 * Shows a modal detail window for an item picked from the workspace lists. The record's runtime
 * type selects the heading, title, subtitle and body layout. Mission ids inside facts, journal
 * entries and telemetry are turned into titles from the loaded Missions list. A mission's body is
 * assembled from its own fields plus the facts and journal entries already loaded for it, so
 * nothing is fetched here.
 */
using System.Text;
using Forge.Operations.Abstractions;

namespace Forge.Hammer;

public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// Shows any record of the workspace lists in full. Each known type gets its own heading and
    /// layout; a plain string is shown as is, and any other object as its ToString.
    /// </summary>
    public void OpenRecordDetails(object? record)
    {
        // A null selection opens nothing.
        if (record is null) return;
        // Types are tested in order. The string arm shows the text as the body, under the session
        // engineer's name or the organization name. The discard arm takes every other type and
        // uses an empty body when ToString returns null.
        OperationalRecordView detail = record switch
        {
            EngineerMission mission => BuildMissionRecord(mission),
            VerifiedIntelligenceFact fact => new OperationalRecordView(
                "VERIFIED ENGINEERING INTELLIGENCE",
                fact.Title,
                $"{fact.Type} · Verified {ForgeTime.Format(fact.VerifiedAt)}",
                $"EVIDENCE\n{fact.Evidence}\n\nMISSION\n{MissionTitleOf(fact.MissionId)}\n\nSOURCE EVENT\n{fact.SourceEventId}"),
            EngineeringJournalEntry journal => new OperationalRecordView(
                "ENGINEERING JOURNAL",
                journal.Summary,
                $"{journal.Category} · Recorded by {journal.RecordedBy} · {ForgeTime.Format(journal.RecordedAt)}",
                $"DETAILS\n{journal.Details}\n\nMISSION\n{MissionTitleOf(journal.MissionId)}\n\nJOURNAL ENTRY\n{journal.EntryId}"),
            EngineerTimelineEntry timeline => new OperationalRecordView(
                "ENGINEER TIMELINE",
                timeline.Title,
                $"{timeline.Type} · {ForgeTime.Format(timeline.OccurredAt)}",
                $"DETAILS\n{timeline.Details}\n\nSOURCE\n{timeline.Source}\n\nRELATED RECORD\n{timeline.RelatedEntityId?.ToString() ?? "None"}"),
            ReasoningSessionTelemetry telemetry => new OperationalRecordView(
                "REASONING SESSION",
                telemetry.ReasoningProvider,
                $"{ForgeTime.Format(telemetry.StartedAt)} – {ForgeTime.Format(telemetry.EndedAt)}",
                $"INPUT TOKENS\n{telemetry.InputTokens:N0}\n\nOUTPUT TOKENS\n{telemetry.OutputTokens:N0}\n\nWORKING MEMORY\n{telemetry.MemorySizeBytes:N0} bytes\n\nDURATION\n{telemetry.DurationMilliseconds:N0} ms\n\nCOMPLETED\n{telemetry.Completed}\n\nMISSION\n{MissionTitleOf(telemetry.MissionId)}"),
            WorkspaceActivityEvent activity => new OperationalRecordView(
                "LIVE WORK",
                activity.State,
                ForgeTime.Format(activity.OccurredAt),
                $"{activity.Summary}\n\nEVIDENCE\n{activity.Evidence}"),
            WorkspaceConversationMessage message => new OperationalRecordView(
                "CONVERSATION",
                message.Speaker,
                message.OccurredAtDisplay,
                message.Content),
            string identifier => new OperationalRecordView(
                "ENGINEERING RECORD",
                "Full record",
                SelectedActiveSession?.Engineer.DisplayName ?? OrganizationName,
                identifier),
            _ => new OperationalRecordView("ENGINEERING RECORD", "Full record", string.Empty, record.ToString() ?? string.Empty)
        };

        // Owning the dialog by the main window keeps it above that window, and ShowDialog blocks
        // until it is closed.
        new OperationalRecordWindow(detail)
        {
            Owner = System.Windows.Application.Current.MainWindow
        }.ShowDialog();
    }

    /// <summary>Reads only what the last workspace load fetched for the mission.</summary>
    private OperationalRecordView BuildMissionRecord(EngineerMission mission)
    {
        var body = new StringBuilder();
        // A blank objective falls back to the description.
        body.AppendLine("MISSION OBJECTIVE").AppendLine(string.IsNullOrWhiteSpace(mission.Objective) ? mission.Description : mission.Objective);
        // The description section is added only when it has text and is not exactly,
        // case-sensitively, the objective text.
        if (!string.IsNullOrWhiteSpace(mission.Description) && !string.Equals(mission.Description, mission.Objective, StringComparison.Ordinal))
            body.AppendLine().AppendLine("DESCRIPTION").AppendLine(mission.Description);
        body.AppendLine().AppendLine("ACCEPTANCE CRITERIA");
        // Each empty section gets a sentence instead of a bare heading. Criteria, facts and
        // journal entries are bulleted, with evidence or details on an indented second line.
        if (mission.Criteria.Count == 0) body.AppendLine("No acceptance criteria were recorded.");
        foreach (var criterion in mission.Criteria) body.AppendLine($"• {criterion}");
        // When the start or completion time is null, it shows "Not started" or "Not completed".
        body.AppendLine().AppendLine("LIFECYCLE")
            .AppendLine($"Created:   {ForgeTime.Format(mission.CreatedAt)}")
            .AppendLine($"Started:   {(mission.StartedAt is { } started ? ForgeTime.Format(started) : "Not started")}")
            .AppendLine($"Updated:   {ForgeTime.Format(mission.UpdatedAt)}")
            .AppendLine($"Completed: {(mission.CompletedAt is { } completed ? ForgeTime.Format(completed) : "Not completed")}");
        body.AppendLine().AppendLine("CURRENT RESULTS / VERIFIED FACTS");
        // Facts and journal entries are matched by mission id in the loaded collections and listed
        // in their stored order.
        var facts = VerifiedFacts.Where(item => item.MissionId == mission.MissionId).ToList();
        if (facts.Count == 0) body.AppendLine("No verified mission results have been promoted yet.");
        foreach (var fact in facts) body.AppendLine($"• {fact.Title}\n  {fact.Evidence}");
        body.AppendLine().AppendLine("MISSION JOURNAL");
        var journal = JournalEntries.Where(item => item.MissionId == mission.MissionId).ToList();
        if (journal.Count == 0) body.AppendLine("No journal entries were recorded for this mission.");
        foreach (var entry in journal) body.AppendLine($"• {ForgeTime.Format(entry.RecordedAt)} {entry.Summary}\n  {entry.Details}");
        return new OperationalRecordView(
            "ENGINEER MISSION",
            mission.Title,
            $"{mission.State} · {mission.Priority} · {mission.Project}",
            body.ToString());
    }

    /// <summary>
    /// A null id reads "None". An id absent from Missions is shown as the GUID in its hyphenated
    /// "D" format.
    /// </summary>
    private string MissionTitleOf(Guid? missionId) =>
        missionId is null ? "None" : Missions.FirstOrDefault(item => item.MissionId == missionId)?.Title ?? missionId.Value.ToString("D");
}
