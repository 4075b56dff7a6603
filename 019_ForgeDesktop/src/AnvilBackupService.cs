/*
 * Manages backups of a local data directory by driving an installed PowerShell backup script and
 * the Windows task scheduler. The policy is stored as JSON in the data root, and saving it also
 * re-registers a daily scheduled task that runs the script as SYSTEM. Listing, creating and
 * validating archives all read a manifest.json inside each zip. Creation finds the new archive
 * from a marker line in the script's output. A restore is validated first, then written out as a
 * standalone PowerShell script and launched elevated; that script waits for the calling process to
 * exit before it stops the service and swaps the data.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;
namespace Forge.Desktop;

public sealed class AnvilBackupService : IAnvilBackupService
{
    /// <summary>
    /// Web defaults give camelCase property names, and case-insensitive reading still binds policy
    /// or health files written with other casing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true, PropertyNameCaseInsensitive = true };
    private readonly string dataRoot;
    /// <summary>
    /// ScriptPath is built from this root, so every script run and the scheduled task command
    /// depend on this location.
    /// </summary>
    private readonly string installRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Forge", "Anvil");

    /// <summary>
    /// The data directory is the Anvil's, %ProgramData%\Forge, unless another is given.
    /// </summary>
    public AnvilBackupService(string? dataDirectory = null) =>
        dataRoot = dataDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Forge");

    /// <summary>
    /// The first call without a stored file saves the default, which also registers the scheduled
    /// task. Malformed JSON throws from the deserializer.
    /// </summary>
    public async Task<AnvilBackupPolicy> GetPolicyAsync(CancellationToken cancellationToken = default)
    {
        var policyPath = Path.Combine(dataRoot, "backup-policy.json");
        if (File.Exists(policyPath))
        {
            var stored = JsonSerializer.Deserialize<AnvilBackupPolicy>(await File.ReadAllTextAsync(policyPath, cancellationToken), JsonOptions);
            // A file containing only the JSON literal null deserializes to null and falls back to
            // the default without being saved.
            return stored ?? DefaultPolicy();
        }

        var policy = DefaultPolicy();
        await SavePolicyAsync(policy, cancellationToken);
        return policy;
    }

    public async Task SavePolicyAsync(AnvilBackupPolicy policy, CancellationToken cancellationToken = default)
    {
        // The check runs before anything is written, so a value such as "25:00" leaves both the
        // file and the task unchanged.
        if (!TimeOnly.TryParseExact(policy.Schedule, "HH:mm", out _)) throw new InvalidOperationException("Backup schedule must use 24-hour HH:mm format, for example 02:00.");
        var policyPath = Path.Combine(dataRoot, "backup-policy.json");
        // The file is written before schtasks runs, so if schtasks fails the file holds the new
        // schedule while the task keeps the old one.
        await File.WriteAllTextAsync(policyPath, JsonSerializer.Serialize(policy, JsonOptions), cancellationToken);
        // This entire string becomes the single /TR argument, and the inner double quotes keep
        // paths with spaces intact.
        var command = $"powershell.exe -NoProfile -ExecutionPolicy Bypass -File \"{ScriptPath()}\" -DestinationDirectory \"{Path.Combine(dataRoot, "Backups")}\" -DataDirectory \"{dataRoot}\"";
        var startInfo = new ProcessStartInfo("schtasks.exe")
        {
            UseShellExecute = false,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        // ArgumentList quotes each element separately. /F overwrites an existing task of the same
        // name, so repeated saves replace the task instead of failing.
        foreach (var argument in new[] { "/Create", "/TN", "TelraZo Daily Backup", "/TR", command, "/SC", "DAILY", "/ST", policy.Schedule, "/RU", "SYSTEM", "/RL", "HIGHEST", "/F" })
            startInfo.ArgumentList.Add(argument);
        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Backup schedule could not be updated.");
        // Reading stderr starts before the wait, so a full pipe cannot stall the child process.
        var error = process.StandardError.ReadToEndAsync(cancellationToken);
        await process.WaitForExitAsync(cancellationToken);
        if (process.ExitCode != 0) throw new InvalidOperationException((await error).Trim());
    }

    /// <summary>
    /// Only the archive named by a health file whose status is Healthy is marked VALIDATED. Every
    /// other archive, including unreadable ones, is marked VALIDATION REQUIRED.
    /// </summary>
    public async Task<IReadOnlyList<AnvilBackupArchive>> GetBackupsAsync(CancellationToken cancellationToken = default)
    {
        var directory = Path.Combine(dataRoot, "Backups");
        // Creating the folder first keeps enumeration from throwing on a fresh install.
        Directory.CreateDirectory(directory);
        var health = await GetHealthAsync(cancellationToken);
        var backups = new List<AnvilBackupArchive>();
        foreach (var path in Directory.EnumerateFiles(directory, "telrazo-*.zip").OrderByDescending(File.GetLastWriteTimeUtc))
        {
            var validation = health?.Status.Equals("Healthy", StringComparison.OrdinalIgnoreCase) == true && Path.GetFullPath(health.Archive).Equals(Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase) ? "VALIDATED" : "VALIDATION REQUIRED";
            // Any manifest failure, such as a corrupt zip, a missing entry or bad JSON, yields a
            // file-system-only record with company "Unknown" and no organization id, so one bad
            // file does not break the list.
            try { backups.Add(await ReadMetadataAsync(path, validation, cancellationToken)); }
            catch { backups.Add(new AnvilBackupArchive(path, Path.GetFileName(path), new FileInfo(path).Length, File.GetCreationTimeUtc(path), "VALIDATION REQUIRED", "Unknown", null)); }
        }
        return backups;
    }

    /// <summary>
    /// The script runs twice: once to create the archive, then again through ValidateAsync, so the
    /// returned record is marked VALID.
    /// </summary>
    public async Task<AnvilBackupArchive> CreateAsync(CancellationToken cancellationToken = default)
    {
        var output = await RunPowerShellAsync($"-File \"{ScriptPath()}\" -DestinationDirectory \"{Path.Combine(dataRoot, "Backups")}\" -DataDirectory \"{dataRoot}\"", cancellationToken);
        var marker = "TelraZo backup created and validated: ";
        // The last line that starts with the marker wins. For example, a final line of the marker
        // followed by "D:\b\x.zip " gives "D:\b\x.zip". With no such line, this throws even though
        // the script exited successfully.
        var archivePath = output.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).LastOrDefault(value => value.StartsWith(marker, StringComparison.OrdinalIgnoreCase))?[marker.Length..].Trim() ?? throw new InvalidOperationException("The backup completed without returning an archive path.");
        return await ValidateAsync(archivePath, cancellationToken);
    }

    public async Task<AnvilBackupArchive> ValidateAsync(string path, CancellationToken cancellationToken = default)
    {
        // A nonzero exit throws inside RunPowerShellAsync, so metadata is read only for an archive
        // the script accepted. Its output is not used.
        await RunPowerShellAsync($"-File \"{ScriptPath()}\" -ValidateOnly -BackupPath \"{path}\" -DestinationDirectory \"{Path.Combine(dataRoot, "Backups")}\" -DataDirectory \"{dataRoot}\"", cancellationToken);
        return await ReadMetadataAsync(path, "VALID", cancellationToken);
    }

    public async Task<AnvilBackupHealth?> GetHealthAsync(CancellationToken cancellationToken = default)
    {
        var path = Path.Combine(dataRoot, "backup-health.json");
        // Returns null when no health file exists, and GetBackupsAsync then marks every archive as
        // not validated.
        return File.Exists(path) ? JsonSerializer.Deserialize<AnvilBackupHealth>(await File.ReadAllTextAsync(path, cancellationToken), JsonOptions) : null;
    }

    public async Task QueueRestoreAsync(string path, int administrationProcessId, CancellationToken cancellationToken = default)
    {
        // Validating here throws on a bad archive before any script is written or elevation is
        // requested.
        await ValidateAsync(path, cancellationToken);
        var restoreDirectory = Path.Combine(dataRoot, "Restore");
        Directory.CreateDirectory(restoreDirectory);
        // The name has one-second resolution, so two calls within the same second write to the
        // same file and the later call overwrites it.
        var script = Path.Combine(restoreDirectory, $"restore-{DateTime.UtcNow:yyyyMMdd-HHmmss}.ps1");
        // Each value is placed inside a single-quoted PowerShell literal, where a doubled quote
        // stands for one quote.
        var escapedPath = path.Replace("'", "''", StringComparison.Ordinal);
        var escapedData = dataRoot.Replace("'", "''", StringComparison.Ordinal);
        var escapedScript = ScriptPath().Replace("'", "''", StringComparison.Ordinal);
        // The script waits for the given process, revalidates, stops the service and copies the
        // current database under Backups. It extracts to a temp folder, requires both identity
        // ids, then copies the database and the listed folders. Next it rewrites or appends the
        // identity variables in the service's registry environment and writes merged state that
        // keeps the current certificate thumbprints and provisioning time. It drops a marker when
        // the organization id changed. The finally block removes the temp folder and restarts the
        // service, even on failure.
        var content = $$"""
$ErrorActionPreference = 'Stop'
Wait-Process -Id {{administrationProcessId}} -ErrorAction SilentlyContinue
$backup = '{{escapedPath}}'
$data = '{{escapedData}}'
& powershell.exe -NoProfile -ExecutionPolicy Bypass -File '{{escapedScript}}' -ValidateOnly -BackupPath $backup -DestinationDirectory (Join-Path $data 'Backups') -DataDirectory $data
$currentStatePath = Join-Path $data 'provisioning-state.json'
$currentState = if (Test-Path $currentStatePath) { Get-Content -LiteralPath $currentStatePath -Raw | ConvertFrom-Json } else { $null }
$temp = Join-Path $env:TEMP ('forge-restore-' + [Guid]::NewGuid().ToString('N'))
try {
    Stop-Service TelraZo -Force
    $safety = Join-Path $data ('Backups\pre-restore-' + (Get-Date -Format 'yyyyMMdd-HHmmss') + '.db')
    Copy-Item -LiteralPath (Join-Path $data 'telrazo.db') -Destination $safety -Force
    Expand-Archive -LiteralPath $backup -DestinationPath $temp
    $restoredStatePath = Join-Path $temp 'provisioning-state.json'
    if (-not (Test-Path $restoredStatePath)) { throw 'The backup does not contain an Anvil organization identity.' }
    $restoredState = Get-Content -LiteralPath $restoredStatePath -Raw | ConvertFrom-Json
    if (-not $restoredState.organizationId -or -not $restoredState.engineeringDirectorId) { throw 'The backup organization identity is incomplete.' }
    $serverReplacement = [string]$currentState.organizationId -ne [string]$restoredState.organizationId
    Copy-Item -LiteralPath (Join-Path $temp 'telrazo.db') -Destination (Join-Path $data 'telrazo.db') -Force
    foreach ($name in @('Organizations','Engineers','Knowledge','Policies','Packages','attachments')) {
        $source = Join-Path $temp $name
        if (Test-Path $source) { $target = Join-Path $data $name; New-Item -ItemType Directory -Path $target -Force | Out-Null; Copy-Item -Path (Join-Path $source '*') -Destination $target -Recurse -Force }
    }

    $serviceKey = 'HKLM:\SYSTEM\CurrentControlSet\Services\TelraZo'
    $replacement = @{
        'TELRAZO_ORGANIZATION_ID' = [string]$restoredState.organizationId
        'TELRAZO_DIRECTOR_ID' = [string]$restoredState.engineeringDirectorId
        'TELRAZO_COMPANY_NAME' = [string]$restoredState.companyName
        'TELRAZO_DIRECTOR_NAME' = [string]$restoredState.engineeringDirector
        'TELRAZO_ADMIN_USERNAME' = [string]$restoredState.directorEmail
    }
    $found = @{}
    $environment = @((Get-ItemProperty -LiteralPath $serviceKey -Name Environment).Environment | ForEach-Object {
        $parts = $_.Split('=', 2)
        if ($replacement.ContainsKey($parts[0])) { $found[$parts[0]] = $true; "$($parts[0])=$($replacement[$parts[0]])" } else { $_ }
    })
    foreach ($key in $replacement.Keys) { if (-not $found.ContainsKey($key)) { $environment += "$key=$($replacement[$key])" } }
    Set-ItemProperty -LiteralPath $serviceKey -Name Environment -Value $environment

    $mergedState = [ordered]@{
        schema = 'forge.anvil-provisioning/v1'
        organizationId = [string]$restoredState.organizationId
        engineeringDirectorId = [string]$restoredState.engineeringDirectorId
        companyName = [string]$restoredState.companyName
        engineeringDirector = [string]$restoredState.engineeringDirector
        directorEmail = [string]$restoredState.directorEmail
        rootCertificateThumbprint = [string]$currentState.rootCertificateThumbprint
        anvilCertificateThumbprint = [string]$currentState.anvilCertificateThumbprint
        serviceName = 'TelraZo'
        provisionedAt = [string]$currentState.provisionedAt
        restoredAt = (Get-Date).ToUniversalTime().ToString('o')
    }
    $mergedState | ConvertTo-Json | Set-Content -LiteralPath $currentStatePath -Encoding UTF8
    if ($serverReplacement) { Set-Content -LiteralPath (Join-Path $data 'restore-revoke-device-trust.marker') -Value 'Revoke restored Hammer and Spark trust on startup.' -Encoding UTF8 }
} finally { if (Test-Path $temp) { Remove-Item $temp -Recurse -Force }; Start-Service TelraZo }
""";
        await File.WriteAllTextAsync(script, content, cancellationToken);
        // The runas verb needs UseShellExecute and requests elevation. The method returns as soon
        // as the process launches, and the script's Wait-Process lets the caller exit first.
        Process.Start(new ProcessStartInfo("powershell.exe", $"-NoProfile -ExecutionPolicy Bypass -File \"{script}\"") { UseShellExecute = true, Verb = "runas" });
    }

    /// <summary>
    /// Missing or unparsable manifest fields fall back to "Unknown", a null organization id, or the
    /// file's creation time.
    /// </summary>
    private async Task<AnvilBackupArchive> ReadMetadataAsync(string path, string validation, CancellationToken cancellationToken)
    {
        using var archive = ZipFile.OpenRead(path);
        var manifest = archive.GetEntry("manifest.json") ?? throw new InvalidOperationException("Backup manifest is missing.");
        await using var stream = manifest.Open();
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
        var root = document.RootElement;
        var companyName = root.TryGetProperty("companyName", out var nameValue) ? nameValue.GetString() ?? "Unknown" : "Unknown";
        // ToString returns the text of a JSON string, and the raw text of other value kinds, which
        // then simply fails Guid parsing.
        var organizationId = root.TryGetProperty("organizationId", out var organizationValue) && Guid.TryParse(organizationValue.ToString(), out var parsedOrganizationId) ? parsedOrganizationId : (Guid?)null;
        var createdAt = root.TryGetProperty("createdAt", out var dateValue) && DateTimeOffset.TryParse(dateValue.GetString(), out var parsedDate) ? parsedDate : File.GetCreationTimeUtc(path);
        return new AnvilBackupArchive(path, Path.GetFileName(path), new FileInfo(path).Length, createdAt, validation, companyName, organizationId);
    }

    /// <summary>
    /// The given arguments are prefixed with the profile and execution-policy flags. The method
    /// returns stdout, or throws with the trimmed stderr on a nonzero exit.
    /// </summary>
    private async Task<string> RunPowerShellAsync(string arguments, CancellationToken cancellationToken)
    {
        var startInfo = new ProcessStartInfo("powershell.exe", "-NoProfile -ExecutionPolicy Bypass " + arguments)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Backup process could not start.");
        // Both streams are read concurrently before the wait, so neither buffer can fill and
        // deadlock the child.
        var output = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var error = process.StandardError.ReadToEndAsync(cancellationToken);
        await process.WaitForExitAsync(cancellationToken);
        if (process.ExitCode != 0) throw new InvalidOperationException((await error).Trim());
        return await output;
    }

    private string ScriptPath() => Path.Combine(installRoot, "Tools", "Backup-TelraZo.ps1");

    /// <summary>
    /// Defaults to a 02:00 schedule with only the local destination enabled, pointed at the Backups
    /// folder under the data root. The two remote destinations are disabled with empty targets.
    /// </summary>
    private AnvilBackupPolicy DefaultPolicy() => new("forge.backup-policy/v1", "02:00", 30, "Optimal", "Platform protected storage; decrypted secrets are never included", true, [
        new BackupDestinationConfiguration("LocalStorage", "Anvil Local Backups", true, Path.Combine(dataRoot, "Backups")),
        new BackupDestinationConfiguration("SharePoint", "Microsoft SharePoint", false, string.Empty),
        new BackupDestinationConfiguration("GoogleDrive", "Google Drive", false, string.Empty)
    ]);
}
