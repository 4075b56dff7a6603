/*
 * Decodes the two pasted token kinds, pairing tokens and user invitations, which share one shape:
 * a case-insensitive prefix followed by base64url-encoded JSON read into HammerPairingToken. Both
 * public parsers require an Anvil address and a code. Every decoding failure reaches the caller as
 * InvalidDataException.
 */
using System.Buffers.Text;
using System.Text.Json;

namespace Forge.Hammer;

public sealed partial class MainWindowViewModel
{
    /// <summary>Reads a <c>forge-pair:</c> token: the prefix, then base64url JSON.</summary>
    public static HammerPairingToken ParsePairingToken(string value)
    {
        var token = ReadPrefixedToken<HammerPairingToken>(value, "forge-pair:");
        if (string.IsNullOrWhiteSpace(token.AnvilUrl) || string.IsNullOrWhiteSpace(token.InvitationCode))
            throw new InvalidDataException("The pairing token has no Anvil address or pairing code.");
        return token;
    }

    /// <summary>Reads a <c>forge-user:</c> invitation: the prefix, then base64url JSON.</summary>
    public static HammerPairingToken ParseUserInvitation(string value)
    {
        var invitation = ReadPrefixedToken<HammerPairingToken>(value, "forge-user:");
        if (string.IsNullOrWhiteSpace(invitation.AnvilUrl) || string.IsNullOrWhiteSpace(invitation.InvitationCode))
            throw new InvalidDataException("The user invitation has no Anvil address or invitation code.");
        return invitation;
    }

    private static T ReadPrefixedToken<T>(string value, string prefix)
    {
        // Null is treated as empty and fails the prefix check. Surrounding whitespace is ignored
        // and the prefix matches in any case, so "FORGE-PAIR:" is accepted.
        var text = (value ?? string.Empty).Trim();
        if (!text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"The text does not start with {prefix}");
        try
        {
            // Web defaults read camelCase property names case-insensitively. A JSON null yields
            // the empty-token error.
            return JsonSerializer.Deserialize<T>(Base64Url.DecodeFromChars(text[prefix.Length..].Trim()), new JsonSerializerOptions(JsonSerializerDefaults.Web))
                ?? throw new InvalidDataException("The token is empty.");
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            // Bad base64url and malformed JSON are both rethrown this way, with the original
            // exception kept as the inner one.
            throw new InvalidDataException("The token is damaged: " + ex.Message, ex);
        }
    }
}
