/*
 * Lists work item statuses; Open and Draft both equal Proposed, which is the zero default, and
 * NeedsReview equals ReviewReady.
 */
namespace Forge.Operations.Abstractions
{
    public enum WorkbookItemStatus
    {
        Proposed = 0,
        Planned = 1,
        InProgress = 2,
        Blocked = 3,
        ReviewReady = 4,
        Completed = 5,
        Archived = 6,
        Open = Proposed,
        Draft = Proposed,
        NeedsReview = ReviewReady
    }
}
