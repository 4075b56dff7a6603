/*
 * Lists work item types; Section is an alias for Phase, which is also the zero default.
 */
namespace Forge.Operations.Abstractions
{
    public enum WorkbookItemType
    {
        Phase = 0,
        Milestone = 1,
        Task = 2,
        Subtask = 3,
        Note = 4,
        Risk = 5,
        Deliverable = 6,
        DailyReport = 7,
        Requirement = 8,
        Section = Phase
    }
}
