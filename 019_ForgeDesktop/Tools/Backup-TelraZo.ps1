<#
.SYNOPSIS
    Creates, validates, retains and replicates TelraZo (Anvil) backups.
.DESCRIPTION
    Installed as %ProgramFiles%\Forge\Anvil\Tools\Backup-TelraZo.ps1. TelraZo Administration
    (AnvilBackupService), the "TelraZo Daily Backup" scheduled task and the restore script run it.

    Without -ValidateOnly it writes telrazo-<yyyyMMdd-HHmmss>.zip into -DestinationDirectory with
    manifest.json {companyName, organizationId, createdAt}, telrazo.db, provisioning-state.json and
    the Organizations, Engineers, Knowledge, Policies, Packages and attachments folders that exist.
    Secrets are never included. The archive is validated, older archives are removed after the
    policy's retention days, the archive is copied to every enabled remote destination of
    backup-policy.json, and backup-health.json is written in -DataDirectory. It prints
    "TelraZo backup created and validated: <path>".

    With -ValidateOnly it only validates -BackupPath. Any failure ends with exit code 1 and the
    reason on the error stream.
#>
param(
    [Parameter(Mandatory = $true)][string]$DestinationDirectory,
    [Parameter(Mandatory = $true)][string]$DataDirectory,
    [switch]$ValidateOnly,
    [string]$BackupPath
)

$ErrorActionPreference = 'Stop'
Add-Type -AssemblyName System.IO.Compression
Add-Type -AssemblyName System.IO.Compression.FileSystem

$healthPath = Join-Path $DataDirectory 'backup-health.json'

function Write-Health([string]$Status, [string]$Message, $Archive, [object[]]$Destinations) {
    [ordered]@{
        schema = 'forge.backup-health/v1'
        status = $Status
        message = $Message
        checkedAt = (Get-Date).ToUniversalTime().ToString('o')
        archive = $Archive
        destinations = @($Destinations)
    } | ConvertTo-Json -Depth 4 | Set-Content -LiteralPath $healthPath -Encoding UTF8
}

# An archive is valid when its manifest names an organization, the same organization as the
# provisioning identity it carries, and its database is a SQLite database.
function Test-Backup([string]$Path) {
    $zip = [System.IO.Compression.ZipFile]::OpenRead($Path)
    try {
        $entry = { param($name) $zip.Entries | Where-Object { $_.FullName -eq $name } | Select-Object -First 1 }
        $read = {
            param($item)
            $reader = New-Object System.IO.StreamReader($item.Open())
            try { $reader.ReadToEnd() } finally { $reader.Dispose() }
        }
        $manifestEntry = & $entry 'manifest.json'
        if (-not $manifestEntry) { throw "Backup manifest is missing from $Path." }
        $manifest = (& $read $manifestEntry) | ConvertFrom-Json
        if (-not $manifest.organizationId) { throw 'The backup manifest does not name its organization.' }
        $stateEntry = & $entry 'provisioning-state.json'
        if (-not $stateEntry) { throw 'The backup does not contain an Anvil organization identity.' }
        $state = (& $read $stateEntry) | ConvertFrom-Json
        if ([string]$state.organizationId -ne [string]$manifest.organizationId) { throw 'The backup manifest and organization identity do not match.' }
        $database = & $entry 'telrazo.db'
        if (-not $database) { throw 'The backup does not contain telrazo.db.' }
        $stream = $database.Open()
        try {
            $header = New-Object byte[] 16
            $count = $stream.Read($header, 0, 16)
            if ($count -ne 16 -or [System.Text.Encoding]::ASCII.GetString($header, 0, 15) -ne 'SQLite format 3') { throw 'telrazo.db in the backup is not a SQLite database.' }
        } finally { $stream.Dispose() }
    } finally { $zip.Dispose() }
}

if ($ValidateOnly) {
    try {
        if (-not $BackupPath -or -not (Test-Path -LiteralPath $BackupPath)) { throw "Backup $BackupPath was not found." }
        Test-Backup $BackupPath
        Write-Output "TelraZo backup validated: $BackupPath"
        exit 0
    } catch {
        [Console]::Error.WriteLine($_.Exception.Message)
        exit 1
    }
}

$archive = $null
$staging = Join-Path ([System.IO.Path]::GetTempPath()) ('telrazo-backup-' + [Guid]::NewGuid().ToString('N'))
try {
    $statePath = Join-Path $DataDirectory 'provisioning-state.json'
    if (-not (Test-Path -LiteralPath $statePath)) { throw 'provisioning-state.json was not found; this Anvil has no organization identity to back up.' }
    $state = Get-Content -LiteralPath $statePath -Raw | ConvertFrom-Json
    $policyPath = Join-Path $DataDirectory 'backup-policy.json'
    $policy = if (Test-Path -LiteralPath $policyPath) { Get-Content -LiteralPath $policyPath -Raw | ConvertFrom-Json } else { $null }

    New-Item -ItemType Directory -Path $staging -Force | Out-Null
    New-Item -ItemType Directory -Path $DestinationDirectory -Force | Out-Null
    Copy-Item -LiteralPath (Join-Path $DataDirectory 'telrazo.db') -Destination (Join-Path $staging 'telrazo.db')
    Copy-Item -LiteralPath $statePath -Destination (Join-Path $staging 'provisioning-state.json')
    foreach ($name in @('Organizations', 'Engineers', 'Knowledge', 'Policies', 'Packages', 'attachments')) {
        $source = Join-Path $DataDirectory $name
        if (Test-Path -LiteralPath $source) { Copy-Item -LiteralPath $source -Destination (Join-Path $staging $name) -Recurse }
    }
    [ordered]@{
        schema = 'forge.backup-manifest/v1'
        companyName = [string]$state.companyName
        organizationId = [string]$state.organizationId
        createdAt = (Get-Date).ToUniversalTime().ToString('o')
    } | ConvertTo-Json | Set-Content -LiteralPath (Join-Path $staging 'manifest.json') -Encoding UTF8

    $archive = Join-Path $DestinationDirectory ('telrazo-' + (Get-Date).ToUniversalTime().ToString('yyyyMMdd-HHmmss') + '.zip')
    $level = [System.IO.Compression.CompressionLevel]::Optimal
    if ($policy -and $policy.compression) { $level = [System.IO.Compression.CompressionLevel]$policy.compression }
    [System.IO.Compression.ZipFile]::CreateFromDirectory($staging, $archive, $level, $false)
    Test-Backup $archive

    # Retention: archives older than the policy's days are removed; the new one always stays.
    $retentionDays = 30
    if ($policy -and $policy.retentionDays -gt 0) { $retentionDays = [int]$policy.retentionDays }
    $cutoff = (Get-Date).AddDays(-$retentionDays)
    Get-ChildItem -LiteralPath $DestinationDirectory -Filter 'telrazo-*.zip' |
        Where-Object { $_.FullName -ne $archive -and $_.LastWriteTime -lt $cutoff } |
        Remove-Item -Force

    # Replication is added to the local archive, never a replacement for it.
    $destinations = @()
    $failed = 0
    foreach ($destination in @($policy.destinations)) {
        if (-not $destination -or -not $destination.enabled -or $destination.type -eq 'LocalStorage') { continue }
        try {
            if (-not $destination.path) { throw "$($destination.name) requires a synchronized destination folder." }
            New-Item -ItemType Directory -Path $destination.path -Force | Out-Null
            Copy-Item -LiteralPath $archive -Destination (Join-Path $destination.path (Split-Path $archive -Leaf)) -Force
            $destinations += [ordered]@{ provider = $destination.type; name = $destination.name; status = 'Healthy'; message = $null; completedAt = (Get-Date).ToUniversalTime().ToString('o') }
        } catch {
            $failed++
            $destinations += [ordered]@{ provider = $destination.type; name = $destination.name; status = 'Failed'; message = $_.Exception.Message; completedAt = $null }
        }
    }

    $message = 'Local backup created and validated.'
    if ($failed -gt 0) { $message += " $failed remote replication(s) failed; the local backup is kept." }
    Write-Health 'Healthy' $message $archive $destinations
    Write-Output "TelraZo backup created and validated: $archive"
    exit 0
} catch {
    $reason = $_.Exception.Message
    if ($archive -and (Test-Path -LiteralPath $archive)) { Remove-Item -LiteralPath $archive -Force }
    try { Write-Health 'Failed' $reason $null @() } catch { }
    [Console]::Error.WriteLine($reason)
    exit 1
} finally {
    if (Test-Path -LiteralPath $staging) { Remove-Item -LiteralPath $staging -Recurse -Force }
}
