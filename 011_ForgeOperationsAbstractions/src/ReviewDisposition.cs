namespace Forge.Operations.Abstractions
{
    /// <summary>
    /// Order differs from PlatformReviewDisposition; convert by name, never by numeric value.
    /// </summary>
    public enum ReviewDisposition
    {
        Approve = 0,
        Reject = 1,
        Redirect = 2,
        RequestChanges = 3
    }
}
