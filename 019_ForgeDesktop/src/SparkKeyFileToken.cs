namespace Forge.Desktop;

/// <summary>
/// The body of a <c>forge-spark:</c> key file; the same eight fields the server writes in its Spark
/// key files and Spark setup reads as its enrollment token.
/// </summary>
public sealed record SparkKeyFileToken(int Version, string AnvilUrl, Guid OrganizationId, Guid SparkId, string FriendlyName, string InvitationCode, string CertificateSha256, DateTimeOffset ExpiresAt);
