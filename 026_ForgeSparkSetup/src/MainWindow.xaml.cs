/*
 * Runs a two-step enrolment. Choosing a key file parses it into the shared token field and rejects
 * a key for a different Anvil, and only a successful choice enables Connect. Connect then enrols,
 * writes the machine-protected credential and identity.json, and turns the button into a Finish
 * button that closes the window.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using Microsoft.Win32;

namespace Forge.Spark.Setup;

public partial class MainWindow : Window
{
    /// <summary>
    /// Set only by a successful Choose_Click. Connect stays disabled while it is null, which is
    /// what the token! in Connect_Click relies on.
    /// </summary>
    SparkEnrollmentToken? token;

    public MainWindow()
    {
        InitializeComponent();
        if (SparkEnrollment.LoadIdentity(SparkEnrollment.IdentityPath) is { } existing)
            StatusText.Text = $"This machine is Spark {existing.SparkId} of the Anvil at {existing.AnvilUrl}. Choose a new key file from that Anvil to repair its enrolment.";
    }

    void Choose_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "Forge Spark key (*.forge-spark)|*.forge-spark" };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            token = SparkEnrollment.Parse(File.ReadAllText(dialog.FileName));
            // Any failure here lands in the catch below: a malformed or expired key, a key for
            // another Anvil, or an unreadable file.
            SparkEnrollment.EnsureSameAnvil(SparkEnrollment.LoadIdentity(SparkEnrollment.IdentityPath), token);
            StatusText.Text = $"{token.FriendlyName} will connect to the Anvil at {token.AnvilUrl}. The key is valid until {token.ExpiresAt.LocalDateTime:g}.";
            ConnectButton.IsEnabled = true;
        }
        catch (Exception error)
        {
            // Clearing the token and disabling Connect stops an earlier valid key from staying
            // armed after a failed choice.
            token = null;
            ConnectButton.IsEnabled = false;
            StatusText.Text = error.Message;
        }
    }

    async void Connect_Click(object sender, RoutedEventArgs e)
    {
        // Both buttons stay disabled during the network call, so no second enrolment or new key
        // can start partway through.
        ChooseButton.IsEnabled = ConnectButton.IsEnabled = false;
        try
        {
            StatusText.Text = $"Connecting to the Anvil at {token!.AnvilUrl}...";
            var enrolled = await SparkEnrollment.EnrollAsync(token);
            // The credential is readable only on this machine; the identity tells later runs who it is.
            Directory.CreateDirectory(SparkEnrollment.DataDirectory);
            File.WriteAllBytes(Path.Combine(SparkEnrollment.DataDirectory, "credential.bin"),
                ProtectedData.Protect(Encoding.UTF8.GetBytes(enrolled.Credential), null, DataProtectionScope.LocalMachine));
            // On a repair, this overwrites both the credential and the identity with the new
            // enrolment.
            File.WriteAllText(SparkEnrollment.IdentityPath, JsonSerializer.Serialize(new ExistingSparkIdentity(enrolled.SparkId, enrolled.OrganizationId, token.AnvilUrl)));
            StatusText.Text = $"{token.FriendlyName} is enrolled with the Anvil at {token.AnvilUrl}.";
            ConnectButton.Content = "FINISH";
            // The handler is swapped so a further click closes the window instead of enrolling
            // again.
            ConnectButton.Click -= Connect_Click;
            ConnectButton.Click += (_, _) => Close();
            ConnectButton.IsEnabled = true;
        }
        catch (Exception error)
        {
            StatusText.Text = error.Message;
            // The token is kept, so the same key can be retried after a failure.
            ChooseButton.IsEnabled = ConnectButton.IsEnabled = true;
        }
    }
}
