/*
 * Installs the embedded payload into Program Files\Forge\Hammer and adds a Start menu shortcut,
 * started either from the window's button or from App's headless mode. Install first closes any
 * running Forge.Hammer processes. It then extracts the zip to a new temp folder, copies each file
 * over the target and writes the shortcut through the WScript.Shell COM object. The temp folder is
 * deleted whether or not these steps succeed. The button handler runs Install off the UI thread,
 * launches the installed executable and turns the button into a close button.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;

namespace Forge.Hammer.Setup;

public partial class MainWindow {
    public MainWindow() {
        InitializeComponent();
    }

    private async void Install_Click(object sender, RoutedEventArgs e) {
        // Disabled during the install so a second click cannot start another one; it is re-enabled
        // on success and on failure.
        InstallButton.IsEnabled = false;
        try {
            StatusText.Text = "Installing Forge Hammer...";
            await Task.Run(Install);
            StatusText.Text = "Forge Hammer is installed. Launching the Engineering Director workbench...";
            // This path must match the target and executable name used in Install.
            Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Forge", "Hammer", "Forge.Hammer.exe")) {UseShellExecute = true});
            InstallButton.Content = "FINISH";
            // The handler is swapped so the next click closes the window instead of installing
            // again.
            InstallButton.Click -= Install_Click;
            InstallButton.Click += (_, _) => Close();
            InstallButton.IsEnabled = true;
        } catch(Exception error) {
            // The exception message is shown as is, and the button stays usable for a retry.
            StatusText.Text = error.Message;
            InstallButton.IsEnabled = true;
        }
    }

    internal static void Install() {
        // Each process gets 5 seconds after its close request; if one is still running, Install
        // throws before anything is extracted or copied.
        foreach(var process in Process.GetProcessesByName("Forge.Hammer")) {
            using(process) {
                process.CloseMainWindow();
                if(!process.WaitForExit(5_000)) {
                    throw new InvalidOperationException("Close Forge Hammer before installing this update. The existing engineering session was left running and no files were replaced.");
                }
            }
        }
        var resource = Assembly.GetExecutingAssembly().GetManifestResourceNames().Single(name => name.EndsWith("ForgeHammerPayload.zip", StringComparison.Ordinal));
        // The "N" format gives 32 hex digits without hyphens, so each run gets its own folder.
        var staging = Path.Combine(Path.GetTempPath(), "forge-hammer-setup-" + Guid.NewGuid().ToString("N"));
        var target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Forge", "Hammer");
        try {
            Directory.CreateDirectory(staging);
            using(var payload = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource)!) using(var archive = new ZipArchive(payload, ZipArchiveMode.Read)) {
                archive.ExtractToDirectory(staging, true);
            }
            Directory.CreateDirectory(target);
            // Copying file by file overwrites existing files in place and leaves target files that
            // are not in the payload untouched.
            foreach(var source in Directory.EnumerateFiles(staging, "*", SearchOption.AllDirectories)) {
                var relative = Path.GetRelativePath(staging, source);
                var destination = Path.Combine(target, relative);
                // Recreates the archive's subfolders under the target before each copy.
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                File.Copy(source, destination, true);
            }
            var shortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Programs", "Forge Hammer.lnk");
            // If the shortcut step throws, the files have already been copied to the target.
            var shellType = Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("Windows shortcut service is unavailable.");
            dynamic shell = Activator.CreateInstance(shellType) ?? throw new InvalidOperationException("Windows shortcut service could not start.");
            dynamic link = shell.CreateShortcut(shortcut);
            link.TargetPath = Path.Combine(target, "Forge.Hammer.exe");
            link.WorkingDirectory = target;
            link.Description = "Forge Hammer - Engineering Director Workbench";
            link.Save();
        } finally {
            // Runs on success and on failure, including when the process check above did not throw
            // but extraction did.
            if(Directory.Exists(staging)) {
                Directory.Delete(staging, true);
            }
        }
    }
}
