/*
 * Installs or updates the Anvil on Windows. Both flows first extract and check the embedded
 * payload in a throwaway temp folder. They then copy it under Program Files and drive Windows
 * through separate powershell.exe runs. Provisioning also issues the certificates, registers and
 * starts the service with its environment, and writes the state file last. Updating stops the
 * service, replaces the files, restarts it and logs every step. Values reach the scripts as
 * environment variables, and a script's standard output comes back to C#, as the certificate
 * thumbprints do.
 */
using System.Diagnostics;

namespace TelraZo.Setup;

/// <summary>The Windows work of establishing and updating the Anvil, through the inbox Windows PowerShell.</summary>
public sealed partial class AnvilProvisioningService : IAnvilProvisioningService
{
    /// <summary>%ProgramFiles%\Forge\Anvil: the service in Service, the administration app in Administration, its backup script in Tools.</summary>
    static readonly string InstallDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Forge", "Anvil");

    /// <summary>A root and, signed by it, the Anvil's RSA TLS certificate, both with their keys in LocalMachine\My.</summary>
    const string CertificateScript = """
$ErrorActionPreference = 'Stop'
$root = New-SelfSignedCertificate -Subject 'CN=TelraZo Anvil Root' -CertStoreLocation 'Cert:\LocalMachine\My' -KeyUsage CertSign, CRLSign -TextExtension @('2.5.29.19={critical}{text}ca=1') -NotAfter (Get-Date).AddYears(20)
$anvil = New-SelfSignedCertificate -Subject "CN=$env:COMPUTERNAME" -DnsName $env:COMPUTERNAME, 'localhost' -Signer $root -CertStoreLocation 'Cert:\LocalMachine\My' -KeyAlgorithm RSA -KeyLength 3072 -NotAfter (Get-Date).AddYears(5)
"$($root.Thumbprint);$($anvil.Thumbprint)"
""";

    /// <summary>Registers the TelraZo service (once) with its environment, opens its HTTPS port and starts it.</summary>
    const string ServiceScript = """
$ErrorActionPreference = 'Stop'
if (-not (Get-Service -Name TelraZo -ErrorAction SilentlyContinue)) {
    New-Service -Name TelraZo -BinaryPathName ('"' + $env:FORGE_SERVICE_BINARY + '"') -DisplayName 'TelraZo Anvil' -StartupType Automatic | Out-Null
}
Set-ItemProperty -LiteralPath 'HKLM:\SYSTEM\CurrentControlSet\Services\TelraZo' -Name Environment -Type MultiString -Value ($env:FORGE_SERVICE_ENVIRONMENT -split "`n")
if (-not (Get-NetFirewallRule -Name TelraZo -ErrorAction SilentlyContinue)) {
    New-NetFirewallRule -Name TelraZo -DisplayName 'TelraZo Anvil' -Direction Inbound -Protocol TCP -LocalPort 443 -Action Allow | Out-Null
}
Start-Service -Name TelraZo
""";

    /// <summary>
    /// provisioning-state.json is written last, so a run that fails leaves the server not
    /// established and the wizard can try again.
    /// </summary>
    public async Task ProvisionAsync(ProvisioningRequest request, IProgress<ProvisioningProgress> progress, CancellationToken cancellationToken = default)
    {
        // Each run gets its own uniquely named temp folder, so two runs never extract into the
        // same place.
        var staging = Directory.CreateTempSubdirectory("telrazo-setup-").FullName;
        try
        {
            progress.Report(new(10, "Sytato is checking the Anvil installation..."));
            // Extraction and validation run before anything on the machine is touched, so a bad
            // payload stops the run with no certificate, file or service changed.
            await Task.Run(() => StageEmbeddedPayload(staging), cancellationToken);
            progress.Report(new(25, "Sytato is issuing the Anvil's certificates..."));
            // The script prints "rootThumbprint;anvilThumbprint" followed by a newline; Trim drops
            // the newline, so Split yields the root at index 0 and the Anvil certificate at index
            // 1.
            var thumbprints = (await RunPowerShellAsync(CertificateScript, [], cancellationToken)).Trim().Split(';');
            // The organization and director ids are generated here, once per run, and the same
            // state feeds both the service environment and the JSON file.
            var state = AnvilProvisioningState.For(request, thumbprints[0], thumbprints[1]);
            progress.Report(new(45, "Sytato is installing TelraZo and TelraZo Administration..."));
            await Task.Run(() => CopyPayload(staging), cancellationToken);
            progress.Report(new(70, $"Sytato is establishing {request.CompanyName} and starting your Anvil..."));
            // The binary path and the environment lines go in as variables rather than being
            // spliced into the script text, so quotes or newlines in a company name or email need
            // no escaping. The lines are joined with '\n' because the script splits on "`n" to
            // build the registry MultiString.
            await RunPowerShellAsync(ServiceScript, new()
            {
                ["FORGE_SERVICE_BINARY"] = Path.Combine(InstallDirectory, "Service", "TelraZo.exe"),
                ["FORGE_SERVICE_ENVIRONMENT"] = string.Join('\n', state.ServiceEnvironment(request.Password))
            }, cancellationToken);
            // The data directory may not exist yet on a fresh server, and WriteAllTextAsync does
            // not create folders; CreateDirectory does nothing if it already exists.
            Directory.CreateDirectory(DataDirectory);
            await File.WriteAllTextAsync(StatePath, state.ToJson(), cancellationToken);
            progress.Report(new(100, $"{request.CompanyName} is established."));
        }
        finally
        {
            // Runs on success, failure and cancellation alike, removing the extracted payload
            // recursively.
            Directory.Delete(staging, true);
        }
    }

    /// <summary>Replaces the binaries and keeps %ProgramData%\Forge (data, state) and the service's settings; every step goes to Logs\anvil-update.log.</summary>
    public async Task UpdateAsync(IProgress<ProvisioningProgress> progress, CancellationToken cancellationToken = default)
    {
        // The log lives under %ProgramData%\Forge, which an update keeps, so entries from earlier
        // updates remain and new ones are appended.
        var log = Path.Combine(DataDirectory, "Logs", "anvil-update.log");
        // AppendAllText creates a missing file but not a missing folder.
        Directory.CreateDirectory(Path.GetDirectoryName(log)!);
        // Every progress step is written to the log first, with a UTC round-trip ("O") timestamp,
        // and then reported to the caller.
        void Report(double percent, string message)
        {
            File.AppendAllText(log, $"{DateTimeOffset.UtcNow:O} {message}{Environment.NewLine}");
            progress.Report(new(percent, message));
        }
        var staging = Directory.CreateTempSubdirectory("telrazo-setup-").FullName;
        try
        {
            Report(10, $"Checking the Anvil {InstallerVersion} payload...");
            // The new payload is validated before the service is stopped, so a payload that fails
            // validation leaves the running service untouched.
            await Task.Run(() => StageEmbeddedPayload(staging), cancellationToken);
            Report(30, "Stopping TelraZo...");
            // The service is stopped before copying so that its binaries can be overwritten.
            await RunPowerShellAsync("$ErrorActionPreference = 'Stop'; Stop-Service -Name TelraZo", [], cancellationToken);
            Report(50, "Replacing TelraZo and TelraZo Administration...");
            await Task.Run(() => CopyPayload(staging), cancellationToken);
            Report(80, "Starting TelraZo...");
            await RunPowerShellAsync("$ErrorActionPreference = 'Stop'; Start-Service -Name TelraZo", [], cancellationToken);
            Report(100, "TelraZo was updated.");
        }
        catch (Exception error)
        {
            // error.ToString() records the exception type, message and stack trace, which the
            // progress messages do not carry.
            File.AppendAllText(log, $"{DateTimeOffset.UtcNow:O} Update failed: {error}{Environment.NewLine}");
            // A bare throw keeps the original stack trace for the caller.
            throw;
        }
        finally
        {
            Directory.Delete(staging, true);
        }
    }

    /// <summary>
    /// Uses the same Stage step as VerifyEmbeddedPayload, checked against this installer's own
    /// assembly version.
    /// </summary>
    static void StageEmbeddedPayload(string staging)
    {
        using var payload = OpenPayload();
        Stage(payload, staging, InstallerVersion);
    }

    /// <summary>
    /// Maps the payload folders anvil, administration and tools onto Service, Administration and
    /// Tools. A payload missing one of these folders makes EnumerateFiles throw
    /// DirectoryNotFoundException.
    /// </summary>
    static void CopyPayload(string staging)
    {
        Copy(Path.Combine(staging, "anvil"), Path.Combine(InstallDirectory, "Service"));
        Copy(Path.Combine(staging, "administration"), Path.Combine(InstallDirectory, "Administration"));
        Copy(Path.Combine(staging, "tools"), Path.Combine(InstallDirectory, "Tools"));
    }

    /// <summary>
    /// Overwrites files that have the same relative path and does not delete files that exist only
    /// in the target.
    /// </summary>
    static void Copy(string source, string target)
    {
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            // Keeps the subfolder layout: for example, source\runtimes\win\a.dll is copied to
            // target\runtimes\win\a.dll.
            var destination = Path.Combine(target, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // Overwrite is allowed because an update copies over the files installed earlier.
            File.Copy(file, destination, true);
        }
    }

    /// <summary>Runs a script in powershell.exe, pinned by WindowsPowerShellEnvironment; values reach it as environment variables.</summary>
    static async Task<string> RunPowerShellAsync(string script, Dictionary<string, string> environment, CancellationToken cancellationToken)
    {
        // ArgumentList passes the script as a single argument without shell quoting. Both streams
        // are redirected so that the output can be returned and the error text can be raised.
        var start = new ProcessStartInfo("powershell.exe")
        {
            ArgumentList = { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-Command", script },
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        WindowsPowerShellEnvironment.Configure(start);
        // Applied after Configure, so a caller value replaces any variable of the same name
        // already set.
        foreach (var (name, value) in environment) start.Environment[name] = value;
        using var process = Process.Start(start) ?? throw new InvalidOperationException("Windows PowerShell could not start.");
        // Both streams are read before waiting for exit; otherwise a full pipe buffer could block
        // the child while this method waits for it.
        var output = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var error = process.StandardError.ReadToEndAsync(cancellationToken);
        await process.WaitForExitAsync(cancellationToken);
        // Any non-zero exit becomes an exception carrying PowerShell's trimmed error output, and
        // standard output is then ignored.
        if (process.ExitCode != 0) throw new InvalidOperationException((await error).Trim());
        return await output;
    }
}
