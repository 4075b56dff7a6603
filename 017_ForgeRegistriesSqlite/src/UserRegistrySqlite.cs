using Forge.OrganizationRegistry.Abstractions;
using Microsoft.Data.Sqlite;

namespace Forge.Registries.Sqlite;

/// <summary>
/// Rate fields default to zero in USD with no effective time, so an account created without them
/// carries no cost until a rate is set.
/// </summary>
public sealed record AnvilUserAccount(
    Guid UserId,
    Guid OrganizationId,
    string DisplayName,
    string? Email,
    string Role,
    bool Enabled,
    DateTimeOffset CreatedAt,
    decimal HumanCostRate = 0m,
    string RateCurrency   = "USD",
    DateTimeOffset? RateEffectiveAt = null);

/// <summary>
/// Only the hash of the invitation code is stored; UsedAt stays null until the invitation is
/// redeemed.
/// </summary>
public sealed record AnvilUserInvitation(
    Guid InvitationId,
    Guid OrganizationId,
    Guid UserId,
    string CodeHash,
    DateTimeOffset CreatedAt,
    DateTimeOffset ExpiresAt,
    DateTimeOffset? UsedAt);

/// <summary>
/// One credential per user and Hammer pair; Revoked marks it unusable while the row is kept.
/// </summary>
public sealed record AnvilUserCredential(
    Guid UserId,
    Guid HammerId,
    Guid OrganizationId,
    string CredentialHash,
    DateTimeOffset CreatedAt,
    DateTimeOffset? LastConnectedAt,
    bool Revoked);
