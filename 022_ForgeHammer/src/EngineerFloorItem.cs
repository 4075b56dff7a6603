/*
 * Bundles one connection, one engineer profile and that engineer's checkout status into a single
 * read-only item, and derives display text from them. A recorded checkout takes precedence over
 * the engineer's operational state, so a paused or disabled engineer that is checked out shows
 * only as checked out.
 */
using Forge.EngineerRegistry.Abstractions;

namespace Forge.Hammer;

public sealed class EngineerFloorItem
{
    public EngineerFloorItem(HammerConnection connection, EngineerProfile engineer, CheckoutStatus checkoutStatus)
    {
        Connection = connection;
        Engineer = engineer;
        CheckoutStatus = checkoutStatus;
    }

    public HammerConnection Connection { get; }
    public EngineerProfile Engineer { get; }
    public CheckoutStatus CheckoutStatus { get; }
    public bool IsCheckedOut => CheckoutStatus.Checkout is not null;
    /// <summary>
    /// An engineer counts as sentinel only when it is built in and its name matches "sentinel" in
    /// any letter case, so a user-created engineer named "Sentinel" is not the sentinel.
    /// </summary>
    public bool IsSentinel => Engineer.IsBuiltIn && string.Equals(Engineer.Name, "sentinel", StringComparison.OrdinalIgnoreCase);
    public bool IsSentinelCheckedOut => IsSentinel && IsCheckedOut;
    public string Availability =>
        CheckoutStatus.Checkout is not null
            ? $"CHECKED OUT / {CheckoutStatus.Checkout.OwnerDisplayName}"
            : Engineer.OperationalState switch
            {
                EngineerOperationalState.Paused => "PAUSED IN ANVIL",
                EngineerOperationalState.Disabled => "DISABLED IN ANVIL",
                _ => "AVAILABLE"
            };
    public string AvailabilityDetail =>
        CheckoutStatus.Checkout is not null
            ? $"Since {ForgeTime.Format(CheckoutStatus.Checkout.CheckedOutAt)} on {CheckoutStatus.Checkout.ClientName}"
            : "Ready for exclusive checkout";
}
