namespace Forge.Operations.Abstractions
{
    /// <summary>
    /// Explicit numbers let persisted entries survive reordering; add new kinds at the end only.
    /// </summary>
    public enum TimelineEntryType
    {
        Directive = 0,
        EngineerResponse = 1,
        EngineeringDecision = 2,
        CompletedMission = 3,
        JournalEntry = 4,
        RulesOfEngagementRevision = 5,
        KnowledgeUpdate = 6,
        MissionStateChanged = 7,
        Review = 8
    }
}
