/*
 * Holds an organization's enrollment invitation by code hash, with its expiry and optional time of
 * use.
 */
namespace Forge.NodeRegistry.Abstractions;

public sealed record SparkEnrollmentInvitation(
    Guid InvitationId,
    Guid OrganizationId,
    string CodeSha256,
    string CreatedBy,
    DateTimeOffset CreatedAt,
    DateTimeOffset ExpiresAt,
    DateTimeOffset? UsedAt = null);
