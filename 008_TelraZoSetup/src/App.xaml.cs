using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;

namespace TelraZo.Setup;

/// <summary>Windows installer entry point.</summary>
public partial class App : Application
{
    /// <summary>
    /// Runs an unattended update, verifies the embedded payload, or launches the installation wizard.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        if (e.Args.Length == 2 && e.Args[0] == "--update")
        {
            // No window opens in this mode, so the process ends only through the Shutdown calls
            // below, which carry the exit code.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            try
            {
                await new AnvilProvisioningService().UpdateAsync(new Progress<ProvisioningProgress>(), CancellationToken.None);
                File.WriteAllText(e.Args[1], JsonSerializer.Serialize(new { status = "updated", installer = typeof(App).Assembly.GetName().Version?.ToString(3) }));
                Shutdown(0);
            }
            catch
            {
                File.WriteAllText(e.Args[1], "{\"status\":\"failed\",\"instruction\":\"Inspect protected Anvil update logs.\"}");
                Shutdown(1);
            }
            return;
        }

        if (e.Args.Length > 0 && e.Args[0] == "--verify-payload")
        {
            if (e.Args.Length != 2)
            {
                Shutdown(2);
                return;
            }

            try
            {
                var evidence = AnvilProvisioningService.VerifyEmbeddedPayload();
                File.WriteAllText(e.Args[1], JsonSerializer.Serialize(new { status = "verified", files = evidence }, new JsonSerializerOptions { WriteIndented = true }));
                Shutdown(0);
            }
            catch (Exception error)
            {
                File.WriteAllText(e.Args[1], JsonSerializer.Serialize(new { status = "failed", error = error.Message }));
                Shutdown(1);
            }
            return;
        }

        new MainWindow(new ProvisioningViewModel(new AnvilProvisioningService())).Show();
    }
}
