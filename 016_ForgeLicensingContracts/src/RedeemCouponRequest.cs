using System;

namespace Forge.Licensing.Contracts;

/// <summary>
/// Redeems a coupon for this Anvil instance.
/// </summary>
public sealed record RedeemCouponRequest(Guid AnvilInstanceId, string InstanceCredential, string CouponCode);
