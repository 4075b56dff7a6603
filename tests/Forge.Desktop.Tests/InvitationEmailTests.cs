/*
 * Sends an invitation through a real SMTP listener on a free local port and checks that exactly
 * one message reaches the one recipient with the invite file attached. It then checks that a blank
 * From address makes the send throw.
 */
using Forge.Registries.Sqlite;
using netDumbster.smtp;

namespace Forge.Desktop.Tests;

public sealed class InvitationEmailTests
{
    [Fact]
    public async Task SendsTheInvitationWithItsTokenAttachedAndRefusesAnEmptyFromAddress()
    {
        using var smtp = SimpleSmtpServer.Start();
        var service = new AnvilInvitationEmailService(new CertificateSecretVault(Path.GetTempPath(), string.Empty));
        var configuration = new AnvilSmtpConfiguration("127.0.0.1", smtp.Configuration.Port, false, "", "TelraZo", "anvil@acme.example", false);

        await service.SendInvitationAsync(Guid.NewGuid(), configuration, "Grace", "grace@acme.example", "Acme", "forge-user:abc", DateTimeOffset.UtcNow.AddHours(24));

        var message = Assert.Single(smtp.ReceivedEmail);
        Assert.Equal("grace@acme.example", Assert.Single(message.ToAddresses).Address);
        Assert.Contains("Forge-Hammer-User.forge-invite", message.Data);
        // A whitespace-only FromAddress is treated as empty. ReceivedEmailCount still being 1
        // afterwards shows the refusal comes before any message is sent.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.SendInvitationAsync(Guid.NewGuid(), configuration with { FromAddress = " " },
            "Grace", "grace@acme.example", "Acme", "forge-user:abc", DateTimeOffset.UtcNow));
        Assert.Equal(1, smtp.ReceivedEmailCount);
    }
}
