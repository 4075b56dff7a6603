using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Forge.NodeRegistry.Abstractions;
using Forge.Registries.Sqlite;

namespace Forge.Desktop;

/// <summary>
/// The single-use keys TelraZo Administration hands out: a <c>forge-pair:</c> token that pairs a
/// Hammer, and a <c>forge-spark:</c> key file that enrols a Spark. Only hashes of their codes are
/// stored; Anvil hashes the code it receives the same way and derives the Spark's id from the
/// invitation as StableSparkId does.
/// </summary>
public static class AnvilDeviceEnrollment
{
    public static async Task<string> CreateHammerPairingTokenAsync(HammerTrustStore store, Guid organizationId, Guid directorId,
        string anvilUrl, string certificateSha256, DateTimeOffset expiresAt, CancellationToken cancellationToken = default)
    {
        var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        await store.CreateInvitationAsync(new HammerPairingInvitation(Guid.NewGuid(), organizationId, directorId, Hash(code), DateTimeOffset.UtcNow, expiresAt, null), cancellationToken);
        return "forge-pair:" + Base64Url(JsonSerializer.SerializeToUtf8Bytes(new HammerUserInvitationToken(1, anvilUrl, organizationId, code, certificateSha256, expiresAt)));
    }

    /// <summary>
    /// The Spark is recorded as pending under the id the server gives it when it enrols with the
    /// key file's code.
    /// </summary>
    public static async Task<(SparkRegistration Spark, string KeyFile)> CreateSparkKeyAsync(ISparkRegistry registry, Guid organizationId, string name,
        string anvilUrl, string certificateSha256, string createdBy, DateTimeOffset expiresAt, CancellationToken cancellationToken = default)
    {
        var code = Base64Url(RandomNumberGenerator.GetBytes(24));
        var now = DateTimeOffset.UtcNow;
        var anvil = new Uri(anvilUrl);
        var invitation = await registry.CreateInvitationAsync(new SparkEnrollmentInvitation(Guid.NewGuid(), organizationId, HashExact(code), createdBy, now, expiresAt), cancellationToken);
        var spark = new SparkRegistration(StableSparkId(invitation.InvitationId), organizationId, name.Trim(), "Awaiting installation", "Not enrolled", [], [],
            SparkEnrollmentState.Pending, now, null, null, false, [], "Not connected", anvil.Port);
        await registry.UpsertPendingAsync(spark, string.Empty, cancellationToken);
        var token = new SparkKeyFileToken(2, anvil.GetLeftPart(UriPartial.Authority), organizationId, spark.SparkId, spark.Name, code, certificateSha256, expiresAt);
        return (spark, "forge-spark:" + Base64Url(JsonSerializer.SerializeToUtf8Bytes(token)));
    }

    /// <summary>
    /// URL-safe Base64 without padding, so a code or token can sit in a file name, email body or URL
    /// without escaping.
    /// </summary>
    internal static string Base64Url(byte[] value) => Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Input is trimmed and upper-cased before hashing, so " ab@x " and "AB@X" give the same
    /// digest. HashExact below hashes the text byte-for-byte with no normalization.
    /// </summary>
    internal static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value.Trim().ToUpperInvariant())));

    internal static string HashExact(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    /// <summary>
    /// A legacy invitation may name an existing AI principal rather than a provider account.
    /// Derive the same stable Sparks client identity for such invitations so Hammer and Anvil
    /// continue to agree after upgrading without changing historical ownership rules.
    /// </summary>
    internal static Guid StableSparkId(Guid invitationId)
    {
        using var hash = SHA256.Create();
        // The NUL separator and the "D" GUID format are part of the derived identity. Any change
        // to this text changes every Spark id derived from an invitation.
        var bytes = hash.ComputeHash(Encoding.UTF8.GetBytes($"Forge Spark\0{invitationId:D}"));
        // Only the first 16 of the 32 hash bytes are used. The same invitation id always yields
        // the same Guid.
        return new Guid(bytes.AsSpan(0, 16));
    }
}
