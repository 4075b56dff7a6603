/*
 * Turns an engineer's profile, status, presence and optional checkout into flags and upper-case
 * strings for a card. Every label is computed from these four values each time it is read.
 */
using Forge.Domain;
using Forge.EngineerRegistry.Abstractions;
using Forge.Presence.Abstractions;

namespace Forge.Desktop;

public sealed record EngineerCardViewModel(
    EngineerProfile Engineer,
    EngineerStatus Status,
    PresenceSnapshot Presence,
    EngineerCheckout? Checkout)
{
    /// <summary>
    /// Both conditions are needed: an engineer named "Sentinel" that is not built in is not treated
    /// as the sentinel.
    /// </summary>
    public bool IsSentinel => Engineer.IsBuiltIn &&
                              Engineer.Name.Equals("sentinel", StringComparison.OrdinalIgnoreCase);

    public bool IsCheckedOut => Checkout is not null;

    public bool IsSentinelCheckedOut => IsSentinel && IsCheckedOut;

    public bool IsSentinelDisabled => IsSentinel &&
                                      Engineer.OperationalState == EngineerOperationalState.Disabled;

    public string ActivityLabel => Presence.Activity.ToString().ToUpperInvariant();

    public string OperationalLabel => Status.OperationalStatus.ToString().ToUpperInvariant();

    /// <summary>
    /// "NOW" is always appended, whatever presence time is available.
    /// </summary>
    public string LastSeenLabel => $"{ActivityLabel} NOW";

    /// <summary>
    /// A memory health of 87 reads "87%".
    /// </summary>
    public string MemoryLabel => $"{Status.MemoryHealth}%";

    public string CheckoutLabel =>
        Checkout is not null
            ? $"CHECKED OUT / {Checkout.OwnerDisplayName}"
            : "AVAILABLE";

    public string CheckoutDetail =>
        Checkout is not null
            ? $"Since {ServerLocalTime.Format(Checkout.CheckedOutAt)} on {Checkout.ClientName}"
            : "Ready for Hammer checkout";

    /// <summary>
    /// Paused and Disabled take precedence over any checkout. Otherwise the result matches
    /// CheckoutLabel.
    /// </summary>
    public string CardStatusLabel =>
        Engineer.OperationalState switch
        {
            EngineerOperationalState.Paused => "PAUSED",
            EngineerOperationalState.Disabled => "DISABLED",
            _ => Checkout is not null ? $"CHECKED OUT / {Checkout.OwnerDisplayName}" : "AVAILABLE"
        };
}
