/*
 * Helpers for the Anvil endpoints check that engineers and records belong to the configured
 * organization, normalize request inputs, and issue signed JWTs for directors. CreateToken builds
 * the claims from the options and the caller's data, signs them with the given key, and returns
 * the token together with its expiry and identity data. The hashing helpers rely on HashSecret
 * from the other partial part of Program.
 */
using System.Security.Cryptography;
using System.Text;
using TelraZo;
using Forge.EngineerRegistry.Abstractions;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;

public partial class Program
{
    /// <summary>
    /// Returns null both when the registry has no such engineer and when the engineer belongs to
    /// another organization, so callers cannot tell the two cases apart.
    /// </summary>
    internal static async Task<EngineerProfile?> VerifiedEngineerAsync(
        Guid engineerId,
        AnvilOptions options,
        IEngineerRegistry registry,
        CancellationToken cancellationToken)
    {
        var engineer = await registry.GetEngineerAsync(engineerId, cancellationToken)
            .ConfigureAwait(false);
        return engineer?.OrganizationId == options.OrganizationId ? engineer : null;
    }

    /// <summary>
    /// True only when the record's organization is the configured one and its engineer is the one
    /// named in the route.
    /// </summary>
    internal static bool MatchesSparkContext(
        Guid organizationId,
        Guid recordEngineerId,
        Guid routeEngineerId,
        AnvilOptions options) =>
        organizationId == options.OrganizationId && recordEngineerId == routeEngineerId;

    /// <summary>
    /// With fallback 20 and maximum 100, null gives 20, 0 gives 1 and 500 gives 100; Math.Clamp
    /// throws if maximum is below 1.
    /// </summary>
    internal static int Clamp(int? value, int fallback, int maximum) =>
        Math.Clamp(value ?? fallback, 1, maximum);

    /// <summary>
    /// Blank or whitespace-only input becomes null, and anything else is trimmed.
    /// </summary>
    internal static string? Normalized(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    internal static TokenResponse CreateToken(
        SecurityKey key,
        AnvilOptions options,
        string issuer,
        Guid directorId,
        string displayName,
        string? email,
        Guid? hammerId = null,
        string role = "EngineeringDirector")
    {
        // Computed once so that the token's expiry and the returned expiry agree.
        var expires = DateTimeOffset.UtcNow.AddMinutes(options.TokenLifetimeMinutes);
        var credentials = new SigningCredentials(
            key,
            key is X509SecurityKey ? SecurityAlgorithms.RsaSha256 : SecurityAlgorithms.HmacSha256);
        // The director id is carried both as "sub" and as NameIdentifier, and a fresh jti makes
        // each token distinct.
        var claims = new List<Claim>
        {
            new("sub", directorId.ToString("D")),
            new(ClaimTypes.NameIdentifier, directorId.ToString("D")),
            new(ClaimTypes.Name, displayName),
            new(ClaimTypes.Role, role),
            new("forge_organization_id", options.OrganizationId.ToString("D")),
            new(JwtRegisteredClaimNames.Jti, Guid.NewGuid().ToString("D"))
        };

        if (!string.IsNullOrWhiteSpace(email))
        {
            claims.Add(new Claim(ClaimTypes.Email, email));
        }

        if (hammerId is Guid id)
        {
            claims.Add(new Claim("forge_hammer_id", id.ToString("D")));
        }

        // The audience is fixed and notBefore is now, so the token is valid at once.
        var token = new JwtSecurityToken(
            issuer,
            "forge-hammer",
            claims,
            notBefore: DateTime.UtcNow,
            expires: expires.UtcDateTime,
            signingCredentials: credentials);
        return new TokenResponse(
            new JwtSecurityTokenHandler().WriteToken(token),
            "Bearer",
            expires,
            options.OrganizationId,
            directorId,
            role);
    }

    /// <summary>
    /// Same uppercase hex SHA-256 digest as HashSecret.
    /// </summary>
    internal static string HashValue(string value) =>
        HashSecret(value);

    /// <summary>
    /// The same invitation id always yields the same Guid, built from the first 16 bytes of a
    /// SHA-256 hash over a fixed prefix and the id.
    /// </summary>
    internal static Guid InvitationGuid(Guid invitationId)
    {
        Span<byte> bytes = stackalloc byte[16];
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes($"Forge Spark\0{invitationId:D}"));
        hash.AsSpan(0, 16).CopyTo(bytes);
        return new Guid(bytes);
    }

    internal static (Guid Id, string DisplayName) VerifiedDirector(ClaimsPrincipal user)
    {
        // A missing or non-Guid NameIdentifier claim throws rather than yielding a default id.
        if (!Guid.TryParse(user.FindFirstValue(ClaimTypes.NameIdentifier), out var directorId))
        {
            throw new UnauthorizedAccessException("Engineering Director identity is missing.");
        }

        return (directorId, user.Identity?.Name ?? "Engineering Director");
    }

    /// <summary>
    /// Any exception from append propagates, so 202 is returned only after the append completes.
    /// </summary>
    internal static async Task<IResult> AcceptAppendAsync(Func<Task> append)
    {
        await append().ConfigureAwait(false);
        return Results.Accepted();
    }
}
