using System.Globalization;
using System.Net;

namespace TelraZo;

/// <summary>
/// Settings of one Anvil. Each is read from the "Anvil" configuration section (appsettings,
/// command line "--Anvil:Name=value", or the environment as Anvil__Name) and, where that holds no
/// value, from the TELRAZO_* environment variable that the setup program and the restore script
/// write for the TelraZo service.
/// </summary>
public sealed class AnvilOptions
{
    public Guid OrganizationId { get; init; }
    public string CompanyName { get; init; } = string.Empty;
    public Guid DirectorId { get; init; }
    public string DirectorName { get; init; } = string.Empty;
    /// <summary>The director's email address, which is also the sign-in name.</summary>
    public string AdminUsername { get; init; } = string.Empty;
    /// <summary>ASP.NET Core Identity PasswordHasher (version 3) hash of the director's password.</summary>
    public string AdminPasswordHash { get; init; } = string.Empty;
    public string DataDirectory { get; init; } = string.Empty;
    public string LicenseServerUrl { get; init; } = string.Empty;
    public string CertificateThumbprint { get; init; } = string.Empty;
    /// <summary>When true, the server listens on HttpAddress without TLS and loads no certificate.</summary>
    public bool AllowInsecureHttp { get; init; }
    public IPEndPoint HttpAddress { get; init; } = new(IPAddress.Loopback, 5080);
    public IPEndPoint HttpsAddress { get; init; } = new(IPAddress.Any, 443);
    public int HttpsPort { get; init; } = 443;
    public int TokenLifetimeMinutes { get; init; } = 60;

    public static AnvilOptions Load(IConfiguration configuration, IHostEnvironment environment)
    {
        string? Read(string name, string variable) =>
            configuration[$"Anvil:{name}"] is { Length: > 0 } value ? value : Environment.GetEnvironmentVariable(variable);
        Guid Id(string name, string variable) => Guid.TryParse(Read(name, variable), out var id) ? id : Guid.Empty;

        var httpsPort = int.Parse(Read("HttpsPort", "TELRAZO_HTTPS_PORT") ?? "443", CultureInfo.InvariantCulture);
        return new AnvilOptions
        {
            OrganizationId = Id("OrganizationId", "TELRAZO_ORGANIZATION_ID"),
            CompanyName = Read("CompanyName", "TELRAZO_COMPANY_NAME") ?? string.Empty,
            DirectorId = Id("DirectorId", "TELRAZO_DIRECTOR_ID"),
            DirectorName = Read("DirectorName", "TELRAZO_DIRECTOR_NAME") ?? string.Empty,
            AdminUsername = Read("AdminUsername", "TELRAZO_ADMIN_USERNAME") ?? string.Empty,
            AdminPasswordHash = Read("AdminPasswordHash", "TELRAZO_ADMIN_PASSWORD_HASH") ?? string.Empty,
            // CommonApplicationData is %ProgramData% on Windows; elsewhere it is /usr/share, so a
            // Linux run names its own data directory.
            DataDirectory = Read("DataDirectory", "TELRAZO_DATA_DIRECTORY")
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Forge"),
            LicenseServerUrl = Read("LicenseServerUrl", "TELRAZO_LICENSE_SERVER_URL") ?? "https://licenses.vendor.example",
            CertificateThumbprint = Read("CertificateThumbprint", "TELRAZO_CERTIFICATE_THUMBPRINT") ?? string.Empty,
            AllowInsecureHttp = bool.TryParse(Read("AllowInsecureHttp", "TELRAZO_ALLOW_INSECURE_HTTP"), out var insecure) && insecure,
            HttpAddress = IPEndPoint.Parse(Read("HttpAddress", "TELRAZO_HTTP_ADDRESS") ?? "127.0.0.1:5080"),
            HttpsAddress = new IPEndPoint(IPAddress.Parse(Read("BindAddress", "TELRAZO_BIND_ADDRESS") ?? "0.0.0.0"), httpsPort),
            HttpsPort = httpsPort,
            TokenLifetimeMinutes = int.Parse(Read("TokenLifetimeMinutes", "TELRAZO_TOKEN_LIFETIME_MINUTES") ?? "60", CultureInfo.InvariantCulture)
        };
    }
}
