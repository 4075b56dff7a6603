namespace Forge.Desktop;

/// <summary>
/// The body of a <c>forge-user:</c> invitation; the same six fields Hammer reads as its pairing token
/// and the server writes in its user key files.
/// </summary>
public sealed record HammerUserInvitationToken(int Version, string AnvilUrl, Guid OrganizationId, string InvitationCode, string CertificateSha256, DateTimeOffset ExpiresAt);
