/*
 * Starts the setup program in one of three modes, chosen from the command line. A headless install
 * runs the shared MainWindow.Install routine and writes a JSON report to the given path. A payload
 * check lists every file in the embedded zip with its SHA-256 hash and size. Any other arguments
 * open the interactive window.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;

namespace Forge.Hammer.Setup;

public partial class App : System.Windows.Application {
    protected override async void OnStartup(StartupEventArgs e) {
        // Only exactly two arguments take this branch, the second being the report path;
        // "--install" with any other count falls through to the window.
        if(e.Args.Length == 2 && e.Args[0] == "--install") {
            // Keeps the app running with no window open until Shutdown is called explicitly.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            try {
                await Task.Run(Forge.Hammer.Setup.MainWindow.Install);
                File.WriteAllText(e.Args[1], JsonSerializer.Serialize(new {status = "installed", version = typeof(App).Assembly.GetName().Version?.ToString(3)}));
                Shutdown(0);
            }
            catch {
                // The failure report has no version, and the exit code is 1 instead of 0.
                File.WriteAllText(e.Args[1], "{\"status\":\"failed\"}");
                Shutdown(1);
            }
            return;
        }
        if(e.Args.Length != 0 && e.Args[0] == "--verify-payload") {
            // A wrong argument count exits with code 2 and writes no file.
            if(e.Args.Length != 2) {
                Shutdown(2);
                return;
            }
            try {
                var assembly = typeof(App).Assembly;
                // Single throws if zero or several resource names match; the catch turns that into
                // exit code 1.
                var resource = assembly.GetManifestResourceNames().Single(n => n.EndsWith("ForgeHammerPayload.zip", StringComparison.Ordinal));
                using var stream = assembly.GetManifestResourceStream(resource)!;
                using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
                // Directory entries have an empty Name and are skipped.
                var files = archive.Entries.Where(entry => !string.IsNullOrEmpty(entry.Name)).Select(entry => {
                    var path = entry.FullName.Replace('\\', '/');
                    // Rejects rooted paths, any ".." segment and any colon, so "a/../b" or "C:x"
                    // throws.
                    if(path.StartsWith('/') || path.Split('/').Contains("..") || path.Contains(':')) {
                        throw new InvalidDataException("Unsafe payload path.");
                    }
                    using var file = entry.Open();
                    return new {Path = path, Sha256 = Convert.ToHexString(SHA256.HashData(file)), entry.Length};
                }).ToArray();
                // The match is exact, so the executable must sit at the archive root.
                if(!files.Any(file => file.Path == "Forge.Hammer.exe")) {
                    throw new InvalidDataException("Hammer executable missing.");
                }
                File.WriteAllText(e.Args[1], JsonSerializer.Serialize(new {version = assembly.GetName().Version?.ToString(3), files}));
                Shutdown(0);
            }
            catch {
                // On failure no report file is written, unlike the install branch.
                Shutdown(1);
            }
            return;
        }
        base.OnStartup(e);
        new MainWindow().Show();
    }
}
