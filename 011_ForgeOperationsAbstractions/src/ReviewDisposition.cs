/*
 * Lists four review outcomes, each also reachable through alias names; an alias shares its value,
 * so a switch can list only one of them.
 */
namespace Forge.Operations.Abstractions
{
    public enum ReviewDisposition
    {
        Accepted = 0,
        Rejected = 1,
        RedirectionRequired = 2,
        ChangesRequested = 3,
        Approve = Accepted,
        Approved = Accepted,
        Reject = Rejected,
        Redirect = RedirectionRequired,
        Redirected = RedirectionRequired,
        RequestChanges = ChangesRequested
    }
}
