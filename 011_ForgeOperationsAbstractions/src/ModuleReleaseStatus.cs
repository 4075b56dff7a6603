/*
 * Lists the release states of a module, numbered 0 to 8, with three alias names that reuse earlier
 * values.
 */
namespace Forge.Operations.Abstractions
{
    public enum ModuleReleaseStatus
    {
        Development = 0,
        ReadyForPlatformReview = 1,
        ChangesRequired = 2,
        PlatformApproved = 3,
        ReadyForDirectorApproval = 4,
        ProductionApproved = 5,
        Deployed = 6,
        ProductionVerified = 7,
        /// <summary>
        /// At 8, this sorts above ProductionVerified in any numeric comparison.
        /// </summary>
        ConditionallyApproved = 8,
        InReview = ReadyForPlatformReview,
        PlatformRejected = ChangesRequired,
        Approved = ProductionApproved
    }
}
