using System.Diagnostics;
using System.IO;

namespace TelraZo.Setup;

/// <summary>
/// Points a Windows PowerShell process at the modules Windows ships, rather than any inherited module path.
/// </summary>
public static class WindowsPowerShellEnvironment
{
    /// <summary>
    /// Pins a <c>powershell.exe</c> invocation to the inbox Windows PowerShell 5.1 and its own module
    /// directory; leaves any other executable alone.
    /// </summary>
    /// <param name="start">The invocation about to be started.</param>
    public static void Configure(ProcessStartInfo start)
    {
        // Matches only the file name, case-insensitively, so a bare "powershell.exe" or a full
        // path to any copy is redirected; pwsh.exe and other executables pass through untouched.
        if (!string.Equals(Path.GetFileName(start.FileName), "powershell.exe", StringComparison.OrdinalIgnoreCase))
            return;

        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "WindowsPowerShell", "v1.0");
        start.FileName = Path.Combine(root, "powershell.exe");
        // Replaces the inherited module path outright, so modules installed for PowerShell 7 or
        // per user cannot shadow the inbox ones.
        start.Environment["PSModulePath"] = Path.Combine(root, "Modules");
    }
}
