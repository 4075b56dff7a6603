/*
 * Immutable records for token requests and invitation redemption; the redemption response returns
 * user and device credentials along with a token.
 */
namespace TelraZo;

/// <summary>
/// The user fields default to null when omitted.
/// </summary>
public sealed record TrustedHammerTokenRequest(Guid HammerId, string Credential, Guid? UserId = null, string? UserCredential = null);

public sealed record RedeemAnvilUserInvitationRequest(Guid HammerId, string DeviceCredential, string InvitationCode, string? Name = null, string? MachineName = null);

public sealed record RedeemAnvilUserInvitationResponse(Guid UserId, string DisplayName, string Email, string Credential, Guid HammerId, string DeviceCredential, TokenResponse Token);
