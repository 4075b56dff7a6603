/*
 * Immutable records hold workspace connection data: a grant wraps one approval with identity
 * values, and a challenge carries the grant's id plus SSH target and host key fields alongside a
 * nonce and expiry.
 */
using System.Text.Json.Serialization;

namespace TelraZo;

public sealed record ConnectWorkspaceKey(string Modulus, string Exponent);

public sealed record ConnectWorkspaceApproval(
    ConnectWorkspaceKey PublicKey,
    string ExecutorFingerprint,
    string SshTarget,
    string HostKeySha256);

/// <summary>
/// Revoked defaults to false when a caller omits it.
/// </summary>
public sealed record ConnectWorkspaceGrant(
    Guid GrantId,
    Guid EngineerId,
    Guid DeviceId,
    Guid UserId,
    string Role,
    string Binding,
    ConnectWorkspaceApproval Approval,
    DateTimeOffset ApprovedAt,
    bool Revoked = false);

/// <summary>
/// When null, WorkspaceKind and WorkspaceRoot are left out of written JSON rather than emitted as
/// null.
/// </summary>
public sealed record ConnectWorkspaceChallenge(
    Guid ChallengeId,
    string Nonce,
    Guid EngineerId,
    Guid DeviceId,
    Guid GrantId,
    string Binding,
    string SshTarget,
    string HostKeySha256,
    string WorkingDirectory,
    string RepositoryRoot,
    DateTimeOffset ExpiresAt,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? WorkspaceKind = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? WorkspaceRoot = null);
