// Stand-in for the Forge License Server (api/licenses/register-anvil, validate-anvil, redeem-coupon,
// create-checkout-session, request-recovery, complete-recovery), which the Anvil's
// AnvilLicenseManager calls. Not the licence server: it ALWAYS refuses, so no instance credential,
// licence, coupon, checkout or recovery is ever granted and an Anvil pointed here stays in its
// local grace period and then locks. Point the Anvil here with
// TELRAZO_LICENSE_SERVER_URL=http://127.0.0.1:5199 (or --Anvil:LicenseServerUrl=...).
using System.Text.Json;

namespace Forge.Stubs;

public static class LicenseServer
{
    public static void Map(WebApplication app) => app.MapPost("/api/licenses/{operation}", async (string operation, HttpRequest request) =>
    {
        var body = request.HasJsonContentType() ? await request.ReadFromJsonAsync<JsonElement>() : default;
        var instance = body.ValueKind == JsonValueKind.Object && body.TryGetProperty("anvilInstanceId", out var id) ? id.ToString() : "unknown";
        return Results.Json(new { error = $"The licence server stand-in refuses {operation} for Anvil instance {instance}." }, statusCode: StatusCodes.Status403Forbidden);
    });
}
