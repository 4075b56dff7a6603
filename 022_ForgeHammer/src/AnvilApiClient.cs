using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using Forge.EngineerRegistry.Abstractions;
using Forge.Operations.Abstractions;
using Forge.Onboarding.Abstractions;

namespace Forge.Hammer;

/// <summary>Request sent to Anvil when an engineer checks out work through Hammer.</summary>
public sealed record CheckoutRequest(Guid ClientId, string ClientName);

/// <summary>Combined response returned by Anvil after a new Hammer user redeems an organization invitation.</summary>
public sealed record RedeemAnvilUserInvitationResponse(
    Guid UserId,
    string DisplayName,
    string Email,
    string Credential,
    Guid HammerId,
    string DeviceCredential,
    TokenResponse Token);

/// <summary>Checkout state returned by Anvil for the local engineer.</summary>
public sealed record CheckoutStatus(string Status, EngineerCheckout? Checkout);

/// <summary>Authenticated Anvil connection used by Hammer for engineering operations.</summary>
public sealed record AnvilSession(
    Uri AnvilUrl,
    Guid OrganizationId,
    Guid DirectorId,
    DateTimeOffset ExpiresAt,
    string Role = "EngineeringDirector")
{
    /// <summary>Gets whether the authenticated session may administer the selected organization.</summary>
    public bool IsAdministrator =>
        string.Equals(Role, "Administrator", StringComparison.OrdinalIgnoreCase);
}

/// <summary>Request submitted by Hammer when it starts checked-out work.</summary>
public sealed record StartEngineeringSessionRequest(Guid CheckoutId, Guid? ProjectId, bool Billable);

/// <summary>Engineering task usage submitted by Hammer when it finishes checked-out work.</summary>
public sealed record CompleteEngineeringSessionRequest(
    int HumanMinutes,
    int AiInputTokens,
    int AiOutputTokens,
    decimal AiCost,
    string Notes);

/// <summary>Session and billable activity returned by Anvil.</summary>
public sealed record CompleteEngineeringSessionResponse(
    EngineeringSessionRecord Session,
    BillingRecord Billing);
