/*
 * Lists the types of timeline entry, numbered 0 to 12; three aliases reuse the Decision,
 * Deployment and MissionChange values.
 */
namespace Forge.Operations.Abstractions
{
    public enum TimelineEntryType
    {
        Directive = 0,
        EngineerResponse = 1,
        Decision = 2,
        Deployment = 3,
        JournalEntry = 4,
        RulesOfEngagementRevision = 5,
        KnowledgeUpdate = 6,
        MissionChange = 7,
        Review = 8,
        Activation = 9,
        Milestone = 10,
        Progress = 11,
        Note = 12,
        EngineeringDecision = Decision,
        /// <summary>
        /// CompletedMission equals Deployment, so a stored value cannot tell them apart.
        /// </summary>
        CompletedMission = Deployment,
        MissionStateChanged = MissionChange
    }
}
