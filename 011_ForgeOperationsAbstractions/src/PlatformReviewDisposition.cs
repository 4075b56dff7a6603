/*
 * Lists the outcomes of a platform review; the zero default is Approved, and ChangesRequested
 * equals ChangesRequired.
 */
namespace Forge.Operations.Abstractions
{
    public enum PlatformReviewDisposition
    {
        Approved = 0,
        ChangesRequired = 1,
        Rejected = 2,
        ApprovedWithConditions = 3,
        ChangesRequested = ChangesRequired
    }
}
