using System;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using Forge.AI.Abstractions;
using Forge.EngineerRegistry.Abstractions;
using Forge.OrganizationRegistry.Abstractions;
using Forge.Domain;

namespace Forge.Registries.Sqlite;

/// <summary>
/// Immutable pairing invitation for Hammer connection
/// </summary>
public sealed record HammerPairingInvitation(
    Guid InvitationId,
    Guid OrganizationId,
    Guid DirectorId,
    string CodeHash,
    DateTimeOffset CreatedAt,
    DateTimeOffset ExpiresAt,
    DateTimeOffset? UsedAt);

/// <summary>
/// Immutable trusted Hammer record
/// </summary>
public sealed record TrustedHammer(
    Guid HammerId,
    Guid OrganizationId,
    Guid DirectorId,
    string Name,
    string MachineName,
    DateTimeOffset PairedAt,
    DateTimeOffset? LastConnectedAt,
    bool Revoked);
