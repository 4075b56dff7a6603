/*
 * Keeps per-organization secrets as JSON envelope files under a Secrets subfolder, encrypted with
 * the RSA public key of a certificate looked up by thumbprint and decrypted with its private key.
 * Store, resolve, existence and delete calls first check that the reference starts with the
 * organization's prefix. Each file is named by the SHA-256 hex of its reference, and the envelope
 * repeats that hash and the organization id so a read can reject a file that belongs elsewhere.
 */
using Forge.AI.Abstractions;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace Forge.Registries.Sqlite;

/// <summary>Stores organization-scoped secrets in encrypted Anvil-owned files, not SQLite.</summary>
public sealed class CertificateSecretVault : ISecretProvider
{
    private readonly string _directory;
    private readonly string _thumbprint;

    public CertificateSecretVault(string dataDirectory, string certificateThumbprint)
    {
        _directory = Path.Combine(dataDirectory, "Secrets");
        // Whitespace is removed and letters uppercased, so a pasted "ab 12 cd" becomes "AB12CD"
        // before the store lookup.
        _thumbprint = Normalize(certificateThumbprint);
    }

    public Task<string> ResolveAsync(Guid organizationId, string secretReference, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Validate(organizationId, secretReference);
        var envelope = JsonSerializer.Deserialize<SecretEnvelope>(File.ReadAllText(PathFor(secretReference)))
            ?? throw new InvalidOperationException("The Anvil secret envelope is invalid.");
        // Both the stored organization id and the stored reference hash must match the request, or
        // the file is refused before any decryption.
        if (envelope.OrganizationId != organizationId || envelope.ReferenceHash != Hash(secretReference))
        {
            throw new InvalidOperationException("The Anvil secret envelope does not belong to this organization.");
        }
        using var certificate = FindCertificate(requirePrivateKey: true);
        using var key = certificate.GetRSAPrivateKey() ?? throw new InvalidOperationException("The Anvil certificate private key is unavailable.");
        var plaintext = key.Decrypt(Convert.FromBase64String(envelope.Ciphertext), RSAEncryptionPadding.OaepSHA256);
        try
        {
            return Task.FromResult(Encoding.UTF8.GetString(plaintext));
        }
        finally
        {
            // Only the byte buffer is cleared here; the returned string keeps its own copy of the
            // secret.
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    public Task StoreAsync(Guid organizationId, string secretReference, string value, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Validate(organizationId, secretReference);
        // Null, empty or whitespace-only values are rejected before any file or certificate work.
        if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("A secret value is required.", nameof(value));
        Directory.CreateDirectory(_directory);
        // Encrypting needs only the public key, so a certificate without its private key is enough
        // for storing.
        using var certificate = FindCertificate(requirePrivateKey: false);
        using var key = certificate.GetRSAPublicKey() ?? throw new InvalidOperationException("The Anvil certificate public key is unavailable.");
        var plaintext = Encoding.UTF8.GetBytes(value);
        try
        {
            // OAEP with SHA-256 caps the plaintext at the key size minus 66 bytes, e.g. 190 bytes
            // for a 2048-bit key; longer values make Encrypt throw.
            var envelope = new SecretEnvelope(1, organizationId, Hash(secretReference),
                Convert.ToBase64String(key.Encrypt(plaintext, RSAEncryptionPadding.OaepSHA256)), DateTimeOffset.UtcNow);
            var path = PathFor(secretReference);
            // Writing to a side file and then moving it over the target means a failed write
            // leaves the previous envelope in place.
            var temporary = path + ".new";
            File.WriteAllText(temporary, JsonSerializer.Serialize(envelope));
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
        }
        return Task.CompletedTask;
    }

    public bool Exists(Guid organizationId, string secretReference)
    {
        // A blank reference reports false here instead of letting Validate throw.
        if (string.IsNullOrWhiteSpace(secretReference)) return false;
        Validate(organizationId, secretReference);
        return File.Exists(PathFor(secretReference));
    }

    public void Delete(Guid organizationId, string secretReference)
    {
        if (string.IsNullOrWhiteSpace(secretReference)) return;
        Validate(organizationId, secretReference);
        // File.Delete does not throw when the file is already absent, so deleting twice is
        // harmless.
        File.Delete(PathFor(secretReference));
    }

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, the same form Validate expects in its
    /// prefix.
    /// </summary>
    public static string CreateReference(Guid organizationId) => $"secret:organization/{organizationId:N}/ai-provider";
    public static string CreateEngineerProviderReference(Guid organizationId, Guid engineerId, string providerProfile)
    {
        // The profile is trimmed, lowercased and stripped to ASCII letters, digits, '-' and '_',
        // e.g. " Open AI!" becomes "openai".
        var profile = new string(providerProfile.Trim().ToLowerInvariant().Where(character =>
            char.IsAsciiLetterOrDigit(character) || character is '-' or '_').ToArray());
        if (string.IsNullOrWhiteSpace(profile)) throw new ArgumentException("A provider profile is required.", nameof(providerProfile));
        return $"secret:organization/{organizationId:N}/ai-provider/engineer/{engineerId:N}/{profile}";
    }

    private X509Certificate2 FindCertificate(bool requirePrivateKey)
    {
        // Off Windows the Local Machine store holds only Root and CertificateAuthority, so the
        // certificate is read from the current user's My store there.
        using var store = new X509Store(StoreName.My, OperatingSystem.IsWindows() ? StoreLocation.LocalMachine : StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly);
        // validOnly is false, so expired or untrusted certificates are still found.
        var certificate = store.Certificates.Find(X509FindType.FindByThumbprint, _thumbprint, validOnly: false)
            .OfType<X509Certificate2>().FirstOrDefault()
            ?? throw new InvalidOperationException("The TelraZo certificate was not found in the Local Machine store.");
        if (requirePrivateKey && !certificate.HasPrivateKey)
        {
            // The certificate is disposed here because the caller never receives it when this
            // throws.
            certificate.Dispose();
            throw new InvalidOperationException("The TelraZo certificate private key is unavailable.");
        }
        return certificate;
    }

    private string PathFor(string secretReference) => Path.Combine(_directory, Hash(secretReference) + ".forge-secret");
    /// <summary>
    /// Produces 64 lowercase hex characters, used both as the file name and as the envelope's
    /// ReferenceHash.
    /// </summary>
    private static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
    private static string Normalize(string value) => new string(value.Where(character => !char.IsWhiteSpace(character)).ToArray()).ToUpperInvariant();
    private static void Validate(Guid organizationId, string reference)
    {
        // The trailing slash keeps one organization's id from matching as a mere prefix of a
        // longer path segment.
        if (!reference.StartsWith($"secret:organization/{organizationId:N}/", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("The secret reference does not belong to the requested organization.");
        }
    }
    /// <summary>
    /// StoreAsync always writes Version 1; ResolveAsync reads neither Version nor StoredAt.
    /// </summary>
    private sealed record SecretEnvelope(int Version, Guid OrganizationId, string ReferenceHash, string Ciphertext, DateTimeOffset StoredAt);
}
