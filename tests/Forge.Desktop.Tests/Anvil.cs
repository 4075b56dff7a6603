using System.Text.Json;
using Forge.Stubs;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace Forge.Desktop.Tests;

/// <summary>
/// The Anvil service over a temporary data directory, its licence server the always-refusing
/// stand-in, and the desktop's services joined over the same telrazo.db as App.OnStartup joins them
/// in Anvil administration.
/// </summary>
public sealed class Anvil : WebApplicationFactory<Program>
{
    public static readonly Guid OrganizationId = Guid.NewGuid();
    public static readonly Guid DirectorId = Guid.NewGuid();
    private readonly WebApplication _stubs = StubServer.Build(["--urls", "http://127.0.0.1:0"]);

    public string DataDirectory { get; } = Directory.CreateTempSubdirectory("forge-anvil-").FullName;
    public string LicenseServer => _stubs.Urls.Single();

    public Anvil(DateTimeOffset? graceEndsAt = null)
    {
        _stubs.StartAsync().GetAwaiter().GetResult();
        if (graceEndsAt is { } ends)
            File.WriteAllText(Path.Combine(DataDirectory, "provisioning-state.json"),
                JsonSerializer.Serialize(new { licenseGraceStartedUtc = ends.AddDays(-10), licenseGraceExpiresUtc = ends }));
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("Anvil:DataDirectory", DataDirectory);
        builder.UseSetting("Anvil:AllowInsecureHttp", "true");
        builder.UseSetting("Anvil:LicenseServerUrl", LicenseServer);
        builder.UseSetting("Anvil:OrganizationId", OrganizationId.ToString());
        builder.UseSetting("Anvil:CompanyName", "Acme Widget Works");
        builder.UseSetting("Anvil:DirectorId", DirectorId.ToString());
        builder.UseSetting("Anvil:DirectorName", "Dana Director");
        builder.UseSetting("Anvil:AdminUsername", "dana@acme.example");
        builder.UseSetting("Anvil:AdminPasswordHash", new PasswordHasher<object>().HashPassword(null!, "Forge-Director-1"));
    }

    public ServiceProvider Desktop()
    {
        var services = new ServiceCollection();
        DesktopServices.Add(services, DataDirectory, Path.Combine(DataDirectory, "telrazo.db"), true, OrganizationId, string.Empty);
        return services.BuildServiceProvider();
    }

    /// <summary>Reads a prefixed token the way Hammer and Spark setup do: base64url JSON after the prefix.</summary>
    public static T Read<T>(string token) =>
        JsonSerializer.Deserialize<T>(WebEncoders.Base64UrlDecode(token[(token.IndexOf(':') + 1)..]), new JsonSerializerOptions(JsonSerializerDefaults.Web))!;

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        _stubs.DisposeAsync().AsTask().GetAwaiter().GetResult();
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(DataDirectory, true); } catch (IOException) { }
    }
}
