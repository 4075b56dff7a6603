/*
 * Stores the SMTP settings used to email invitations and sends those emails through MailKit. The
 * settings are written as indented JSON under the machine-wide application data folder, while the
 * password is kept separately in the certificate secret vault, keyed by organization. Load
 * rebuilds the settings and checks whether a password exists, using the organization id read from
 * a provisioning state file. SaveAsync writes trimmed settings, and stores the password only when
 * one is supplied. Both send methods require a host and From address, fetch the password from the
 * vault when HasPassword is set, build the message with CreateMessage and deliver it through
 * SendAsync.
 */
using System.Security;
using System.Text;
using System.Text.Json;
using Forge.Registries.Sqlite;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace Forge.Desktop;

public sealed class AnvilInvitationEmailService(CertificateSecretVault vault)
{
    public const string HammerDownloadUrl = "https://downloads.example/forge/Forge-Hammer-Setup.exe";
    /// <summary>
    /// CommonApplicationData is shared by every user on the machine, and TryOrganizationId reads
    /// its state file from this same Forge folder.
    /// </summary>
    private static readonly string DataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Forge");
    private static readonly string ConfigurationPath = Path.Combine(DataDirectory, "hammer-invitation-email.json");

    public AnvilSmtpConfiguration Load()
    {
        // With no saved file, the defaults are port 587 with TLS on, which SendAsync turns into
        // StartTls; HasPassword is false.
        if (!File.Exists(ConfigurationPath))
        {
            return new AnvilSmtpConfiguration(
                "", 587, true, "", "TelraZo", "", false);
        }

        // Deserialize returns null when the file holds the JSON literal null, so the same defaults
        // are used in that case.
        var value = JsonSerializer.Deserialize<PersistedConfiguration>(File.ReadAllText(ConfigurationPath)) ??
            new PersistedConfiguration("", 587, true, "", "TelraZo", "");

        return new AnvilSmtpConfiguration(
            value.Host,
            value.Port,
            value.UseTls,
            value.Username,
            value.FromName,
            value.FromAddress,
            TryOrganizationId(out var organizationId) &&
                vault.Exists(organizationId, SecretReference(organizationId)));
    }

    public async Task SaveAsync(
        Guid organizationId,
        AnvilSmtpConfiguration value,
        string? password,
        CancellationToken ct = default)
    {
        // Only host, port, TLS flag, username and sender fields reach the JSON file; the password
        // goes to the vault or nowhere.
        Directory.CreateDirectory(DataDirectory);
        File.WriteAllText(
            ConfigurationPath,
            JsonSerializer.Serialize(new PersistedConfiguration(
                value.Host.Trim(), value.Port, value.UseTls, value.Username.Trim(),
                value.FromName.Trim(), value.FromAddress.Trim()), new JsonSerializerOptions
                {
                    WriteIndented = true
                }));

        // A null or blank password leaves any secret already in the vault untouched, so settings
        // can be re-saved without retyping the password.
        if (!string.IsNullOrWhiteSpace(password))
        {
            await vault.StoreAsync(
                organizationId, SecretReference(organizationId), password, ct);
        }
    }

    public async Task SendInvitationAsync(
        Guid organizationId,
        AnvilSmtpConfiguration config,
        string recipientName,
        string recipientEmail,
        string organizationName,
        string invitationPayload,
        DateTimeOffset expiresAt,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(config.Host) || string.IsNullOrWhiteSpace(config.FromAddress))
        {
            throw new InvalidOperationException(
                "Configure the SMTP server and From address before sending invitations.");
        }

        // When HasPassword is false the password is empty, yet SendAsync still authenticates with
        // it if a username is set.
        var password = config.HasPassword
            ? await vault.ResolveAsync(organizationId, SecretReference(organizationId), ct)
            : string.Empty;
        var body = new BodyBuilder
        {
            TextBody = string.Join(Environment.NewLine,
                $"Hello {recipientName},",
                "",
                $"You have been invited to work in the {organizationName} engineering organization through Forge Hammer.",
                "",
                "1. Download Forge Hammer:",
                HammerDownloadUrl,
                "",
                "2. Save the attached .forge-invite file.",
                "3. In Hammer, choose + ANVIL and import the invitation. Forge will securely trust this workstation and activate your assigned access automatically.",
                "",
                $"This invitation is single-use and expires {ServerLocalTime.Format(expiresAt)}.",
                "",
                "If you were not expecting this invitation, do not open the attachment and contact your Engineering Director.",
                "",
                "Forge Platform by Vellalio Technologies LLC",
                "support@vendor.example")
        };

        // The invitation payload travels as a UTF-8 attachment with its own content type; this is
        // the file the body tells the recipient to import.
        body.Attachments.Add(
            "Forge-Hammer-User.forge-invite",
            Encoding.UTF8.GetBytes(invitationPayload),
            ContentType.Parse("application/vnd.vellalio.forge-invite"));

        var message = CreateMessage(
            config, recipientName, recipientEmail,
            $"Your {organizationName} Forge Hammer invitation",
            body.ToMessageBody());
        await SendAsync(config, password, message, ct);
    }

    public async Task SendTestAsync(
        Guid organizationId,
        AnvilSmtpConfiguration config,
        string recipientEmail,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(config.Host) || string.IsNullOrWhiteSpace(config.FromAddress))
        {
            throw new InvalidOperationException(
                "Configure the SMTP server and From address before testing email.");
        }

        var password = config.HasPassword
            ? await vault.ResolveAsync(organizationId, SecretReference(organizationId), ct)
            : string.Empty;
        var message = CreateMessage(
            config, null, recipientEmail,
            "TelraZo SMTP configuration test",
            new TextPart("plain")
            {
                Text = "TelraZo successfully connected to this email delivery configuration. No invitation was created or consumed."
            });
        await SendAsync(config, password, message, ct);
    }

    private static MimeMessage CreateMessage(
        AnvilSmtpConfiguration config,
        string? recipientName,
        string recipientEmail,
        string subject,
        MimeEntity body)
    {
        var message = new MimeMessage
        {
            MessageId = MimeKit.Utils.MimeUtils.GenerateMessageId(),
            Subject = subject,
            Body = body
        };
        message.From.Add(new MailboxAddress(config.FromName, config.FromAddress));
        // Without a recipient name, as in SendTestAsync, the email address doubles as the display
        // name.
        message.To.Add(new MailboxAddress(recipientName ?? recipientEmail, recipientEmail));
        return message;
    }

    private static async Task SendAsync(
        AnvilSmtpConfiguration config,
        string password,
        MimeMessage message,
        CancellationToken ct)
    {
        using var client = new SmtpClient();
        // With UseTls on, port 465 gives SslOnConnect (TLS from the first byte) and any other
        // port, such as 587, gives StartTls; with UseTls off the port is ignored and the
        // connection is unencrypted.
        var security = config.UseTls
            ? config.Port == 465 ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTls
            : SecureSocketOptions.None;
        await client.ConnectAsync(config.Host, config.Port, security, ct);
        // A blank username skips authentication entirely, so the resolved password is unused.
        if (!string.IsNullOrWhiteSpace(config.Username))
        {
            await client.AuthenticateAsync(config.Username, password, ct);
        }

        await client.SendAsync(message, ct);
        // Passing true sends QUIT before closing; the using declaration still disposes the client
        // if any earlier step throws.
        await client.DisconnectAsync(true, ct);
    }

    private sealed record PersistedConfiguration(
        string Host, int Port, bool UseTls,
        string Username, string FromName, string FromAddress);

    /// <summary>
    /// The N format writes the GUID as 32 hex digits without hyphens; Load, SaveAsync and both send
    /// paths must derive the same reference to find the stored secret.
    /// </summary>
    private static string SecretReference(Guid organizationId) =>
        $"secret:organization/{organizationId:N}/smtp-password";

    private static bool TryOrganizationId(out Guid id)
    {
        id = Guid.Empty;
        var path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Forge", "provisioning-state.json");
        if (!File.Exists(path))
        {
            return false;
        }

        using var document = JsonDocument.Parse(File.ReadAllText(path));
        // A missing property or a non-GUID value returns false, leaving id empty; malformed JSON
        // throws from Parse and propagates out of Load.
        return document.RootElement.TryGetProperty("organizationId", out var value) &&
            value.TryGetGuid(out id);
    }
}
