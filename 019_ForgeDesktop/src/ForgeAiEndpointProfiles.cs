namespace Forge.Desktop;

/// <summary>
/// The endpoint each AI provider profile calls by default.
/// </summary>
public static class ForgeAiEndpointProfiles
{
    public static string DefaultEndpoint(string? profile) => profile?.ToLowerInvariant() switch
    {
        "openai" => "https://api.openai.com/v1/responses",
        "anthropic" or "claude" => "https://api.anthropic.com/v1/messages",
        _ => "Organization default"
    };
}
