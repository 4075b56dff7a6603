// Stand-in for the Forge release host (GET /downloads/forge/latest.json), which the TelraZo
// Administration's update check reads. Not the release host: the release it announces is the
// version given as --Updates:Version (default 0.0.1), and every installer address is built under
// the address the request came to, so nothing is downloaded from elsewhere. Point the desktop here
// with FORGE_UPDATE_MANIFEST_URL=http://127.0.0.1:5199/downloads/forge/latest.json.
namespace Forge.Stubs;

public static class UpdateManifest
{
    public static void Map(WebApplication app) => app.MapGet("/downloads/forge/latest.json", (HttpRequest request, IConfiguration configuration) =>
    {
        var version = configuration["Updates:Version"] ?? "0.0.1";
        var root = $"{request.Scheme}://{request.Host}/downloads/forge/{version}/";
        return Results.Json(new
        {
            version,
            anvilInstallerUrl = root + "TelraZo-Setup.exe",
            hammerInstallerUrl = root + "Forge-Hammer-Setup.exe",
            sparkWindowsInstallerUrl = root + "Forge-Spark-Setup.exe",
            sparkLinuxPackageUrl = root + "forge-spark.tar.gz",
            sha256Url = root + "SHA256SUMS"
        });
    });
}
