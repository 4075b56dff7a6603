using System.Security;
using System.Windows;
using System.Windows.Controls;

namespace TelraZo.Setup;

/// <summary>Installation window; captures secret input and delegates actions to the view model.</summary>
public partial class MainWindow : Window
{
    readonly ProvisioningViewModel viewModel;

    /// <summary>Creates the installation window.</summary>
    public MainWindow(ProvisioningViewModel viewModel)
    {
        InitializeComponent();
        this.viewModel = viewModel;
        DataContext = viewModel;
    }

    /// <summary>Captures both password fields, then delegates all validation and provisioning semantics to ProvisioningViewModel.</summary>
    async void Continue_Click(object sender, RoutedEventArgs e)
    {
        if (viewModel.CurrentStep == 2)
        {
            // Copies are handed to the view model, which disposes them, so the PasswordBox
            // originals stay usable for a retry.
            var password = DirectorPassword.SecurePassword.Copy();
            var confirmation = DirectorPasswordConfirmation.SecurePassword.Copy();
            await viewModel.ContinueAsync(password, confirmation);
            // Step 2 after the await means validation or provisioning failed; the fields are kept
            // so the director can correct them.
            if (viewModel.CurrentStep != 2)
            {
                DirectorPassword.Clear();
                DirectorPasswordConfirmation.Clear();
            }
        }
        else await viewModel.ContinueAsync();
    }

    /// <summary>Moves one provisioning page back.</summary>
    void Back_Click(object sender, RoutedEventArgs e) => viewModel.Back();

    /// <summary>Disables the update button and runs the protected Anvil update.</summary>
    async void UpdateAnvil_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled afterwards; the view model hides it on success and shows it
        // again only while an update is neither running nor complete.
        if (sender is Button button) button.IsEnabled = false;
        await viewModel.UpdateAsync();
    }

    /// <summary>Launches the administration application for the director after setup or repair.</summary>
    void OpenAnvil_Click(object sender, RoutedEventArgs e)
    {
        // The administration executable is expected under Program Files, in
        // Forge\Anvil\Administration.
        string path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "Forge", "Anvil", "Administration", "Forge.Desktop.exe");
        // UseShellExecute lets the shell start the executable as a separate process, independent
        // of the installer's lifetime.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        Close();
    }

    /// <summary>Closes the installer.</summary>
    void Finish_Click(object sender, RoutedEventArgs e) => Close();
}
