using System.Buffers.Text;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace Forge.Spark.Setup;

/// <summary>
/// Reads a <c>.forge-spark</c> key file and enrols this machine with the Anvil it names. The Anvil
/// writes the key as <c>forge-spark:</c> followed by base64url JSON.
/// </summary>
public static class SparkEnrollment
{
    /// <summary>%ProgramData%\Forge\Spark: where the enrolled identity and its protected credential are kept.</summary>
    public static readonly string DataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Forge", "Spark");

    public static string IdentityPath => Path.Combine(DataDirectory, "identity.json");

    public static SparkEnrollmentToken Parse(string text)
    {
        const string prefix = "forge-spark:";
        text = (text ?? string.Empty).Trim();
        if (!text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("This is not a Forge Spark key file.");
        SparkEnrollmentToken token;
        try
        {
            token = JsonSerializer.Deserialize<SparkEnrollmentToken>(Base64Url.DecodeFromChars(text[prefix.Length..].Trim()), new JsonSerializerOptions(JsonSerializerDefaults.Web))
                ?? throw new InvalidDataException("The Spark key is empty.");
        }
        catch (Exception error) when (error is FormatException or JsonException)
        {
            throw new InvalidDataException("The Spark key is damaged: " + error.Message, error);
        }
        if (token.Version != 2 || !Uri.TryCreate(token.AnvilUrl, UriKind.Absolute, out var anvil) || anvil.Scheme != Uri.UriSchemeHttps
            || string.IsNullOrWhiteSpace(token.InvitationCode) || token.SparkId == Guid.Empty || token.OrganizationId == Guid.Empty)
            throw new InvalidDataException("The Spark key is incomplete. Create a new Spark in Anvil Administration.");
        if (token.ExpiresAt <= DateTimeOffset.UtcNow)
            throw new InvalidDataException($"The Spark key expired on {token.ExpiresAt.LocalDateTime:g}. Create a new Spark in Anvil Administration.");
        return token;
    }

    /// <summary>The identity this machine was enrolled with, if any.</summary>
    public static ExistingSparkIdentity? LoadIdentity(string path) =>
        File.Exists(path) ? JsonSerializer.Deserialize<ExistingSparkIdentity>(File.ReadAllText(path)) : null;

    /// <summary>
    /// A machine enrolled with one Anvil is not moved to another; the same Anvil may re-enrol it
    /// (repair) or enrol it as another of its Sparks.
    /// </summary>
    public static void EnsureSameAnvil(ExistingSparkIdentity? existing, SparkEnrollmentToken token)
    {
        if (existing is not null && (existing.OrganizationId != token.OrganizationId || !string.Equals(existing.AnvilUrl, token.AnvilUrl, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException($"This machine is already a Spark of the Anvil at {existing.AnvilUrl}. Revoke it there before enrolling it with another Anvil.");
    }

    /// <summary>
    /// Enrols with the Anvil over TLS; with a certificate hash in the key, only that certificate is
    /// accepted, whoever issued it.
    /// </summary>
    public static async Task<SparkEnrollmentResult> EnrollAsync(SparkEnrollmentToken token, CancellationToken cancellationToken = default)
    {
        using var http = new HttpClient(new SocketsHttpHandler
        {
            SslOptions =
            {
                RemoteCertificateValidationCallback = (_, certificate, _, errors) => string.IsNullOrWhiteSpace(token.CertificateSha256)
                    ? errors == SslPolicyErrors.None
                    : certificate is not null && string.Equals(Convert.ToHexString(SHA256.HashData(certificate.GetRawCertData())), token.CertificateSha256, StringComparison.OrdinalIgnoreCase)
            }
        });
        using var response = await http.PostAsJsonAsync(new Uri(new Uri(token.AnvilUrl), "/api/v1/sparks/enroll"),
            new EnrollSparkRequest(token.InvitationCode, token.FriendlyName, RuntimeInformation.RuntimeIdentifier, Environment.MachineName, [], []), cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            // 400 and 423 carry an "error" text; anything else is told by its status.
            string? error = null;
            try { error = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken)).RootElement.GetProperty("error").GetString(); }
            catch (Exception unreadable) when (unreadable is JsonException or KeyNotFoundException or InvalidOperationException) { }
            throw new InvalidOperationException(error ?? $"The Anvil refused the enrolment ({(int)response.StatusCode} {response.ReasonPhrase}).");
        }
        var enrolled = await response.Content.ReadFromJsonAsync<SparkEnrollmentResult>(cancellationToken)
            ?? throw new InvalidDataException("The Anvil gave no enrolment.");
        if (enrolled.SparkId != token.SparkId || enrolled.OrganizationId != token.OrganizationId)
            throw new InvalidDataException("The Anvil enrolled another Spark than this key names.");
        return enrolled;
    }
}

/// <summary>The Anvil's enrolment request (TelraZo's EnrollSparkRequest).</summary>
public sealed record EnrollSparkRequest(string EnrollmentCode, string Name, string Platform, string Hostname, string[] Capabilities, string[] AllowedWorkingDirectories);

/// <summary>The part of the Anvil's enrolment answer that the Spark keeps; Credential authenticates it from now on.</summary>
public sealed record SparkEnrollmentResult(Guid SparkId, Guid OrganizationId, string Credential);
