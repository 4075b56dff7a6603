using System.IO.Compression;
using System.Net;
using System.Security;
using System.Text.Json;
using Microsoft.AspNetCore.Identity;

namespace TelraZo.Setup;

/// <summary>
/// Establishes and updates the Anvil on this server. This part reads the embedded payload and
/// knows where the organization is recorded; AnvilProvisioningService.Windows.cs does the Windows
/// work (certificates, files, the TelraZo service).
/// </summary>
public sealed partial class AnvilProvisioningService
{
    /// <summary>%ProgramData%\Forge, the TelraZo service's data directory.</summary>
    static readonly string DataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Forge");

    static string StatePath => Path.Combine(DataDirectory, "provisioning-state.json");

    /// <summary>An organization was established here once it has its provisioning-state.json.</summary>
    public bool IsEstablished => File.Exists(StatePath);

    /// <summary>Checks the payload embedded in this installer against the installer's own version.</summary>
    public static IReadOnlyList<PayloadFileEvidence> VerifyEmbeddedPayload()
    {
        using var payload = OpenPayload();
        return VerifyPayload(payload, InstallerVersion);
    }

    public static IReadOnlyList<PayloadFileEvidence> VerifyPayload(Stream payload, Version expected)
    {
        var root = Directory.CreateTempSubdirectory("telrazo-setup-").FullName;
        try { return Stage(payload, root, expected); }
        finally { Directory.Delete(root, true); }
    }

    static Version InstallerVersion => typeof(AnvilProvisioningService).Assembly.GetName().Version!;

    static Stream OpenPayload() => typeof(AnvilProvisioningService).Assembly.GetManifestResourceStream("TelraZoPayload.zip")
        ?? throw new InvalidDataException("This installer carries no Anvil payload.");

    /// <summary>Extracts the payload into root (which refuses entries outside it) and validates what came out.</summary>
    static IReadOnlyList<PayloadFileEvidence> Stage(Stream payload, string root, Version expected)
    {
        ZipFile.ExtractToDirectory(payload, root);
        return PayloadVersionValidator.Validate(root, expected);
    }
}

/// <summary>
/// The organization one provisioning run establishes, as provisioning-state.json records it for
/// TelraZo Administration, its restore script and the server (camelCase names).
/// </summary>
public sealed record AnvilProvisioningState(
    Guid OrganizationId,
    Guid EngineeringDirectorId,
    string CompanyName,
    string EngineeringDirector,
    string DirectorEmail,
    string RootCertificateThumbprint,
    string AnvilCertificateThumbprint,
    DateTimeOffset ProvisionedAt)
{
    public string Schema => "forge.anvil-provisioning/v1";
    public string ServiceName => "TelraZo";

    public static AnvilProvisioningState For(ProvisioningRequest request, string rootCertificateThumbprint, string anvilCertificateThumbprint) =>
        new(Guid.NewGuid(), Guid.NewGuid(), request.CompanyName, request.DirectorName, request.EmailAddress,
            rootCertificateThumbprint, anvilCertificateThumbprint, DateTimeOffset.UtcNow);

    public string ToJson() => JsonSerializer.Serialize(this, new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true });

    /// <summary>
    /// The TelraZo service's environment as the registry holds it ("NAME=value"), read by the
    /// server's AnvilOptions; the director signs in with the email and this password.
    /// </summary>
    public string[] ServiceEnvironment(SecureString password) =>
    [
        $"TELRAZO_ORGANIZATION_ID={OrganizationId}",
        $"TELRAZO_DIRECTOR_ID={EngineeringDirectorId}",
        $"TELRAZO_COMPANY_NAME={CompanyName}",
        $"TELRAZO_DIRECTOR_NAME={EngineeringDirector}",
        $"TELRAZO_ADMIN_USERNAME={DirectorEmail}",
        $"TELRAZO_ADMIN_PASSWORD_HASH={new PasswordHasher<object>().HashPassword(null!, new NetworkCredential(string.Empty, password).Password)}",
        $"TELRAZO_CERTIFICATE_THUMBPRINT={AnvilCertificateThumbprint}",
    ];
}
