/*
 * Immutable SMTP settings; HasPassword marks that a password exists without carrying its value.
 */
using MailKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace Forge.Desktop;

public sealed record AnvilSmtpConfiguration(string Host, int Port, bool UseTls, string Username, string FromName, string FromAddress, bool HasPassword);
