using System.IO.Compression;
using System.Text.Json;

namespace Forge.Desktop.Tests;

public sealed class BackupArchiveTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("forge-backups-").FullName;

    public void Dispose() => Directory.Delete(_directory, true);

    [Fact]
    public async Task ListsTheScriptsArchivesWithTheirManifestAndMarksOnlyTheHealthyOneValidated()
    {
        // Laid out as Tools\Backup-TelraZo.ps1 writes it: the manifest, the database and the
        // provisioning identity at the root, and the health file naming the archive it validated.
        var backups = Directory.CreateDirectory(Path.Combine(_directory, "Backups")).FullName;
        var organizationId = Guid.NewGuid();
        var archive = Path.Combine(backups, "telrazo-20261201-020000.zip");
        using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create))
        {
            Write(zip, "manifest.json", JsonSerializer.Serialize(new { schema = "forge.backup-manifest/v1", companyName = "Acme", organizationId, createdAt = "2026-12-01T02:00:00Z" }));
            Write(zip, "provisioning-state.json", JsonSerializer.Serialize(new { organizationId, companyName = "Acme" }));
            Write(zip, "telrazo.db", "SQLite format 3\0");
        }
        await File.WriteAllTextAsync(Path.Combine(backups, "telrazo-20261130-020000.zip"), "not an archive");
        File.SetLastWriteTimeUtc(Path.Combine(backups, "telrazo-20261130-020000.zip"), DateTime.UtcNow.AddDays(-1));
        await File.WriteAllTextAsync(Path.Combine(_directory, "backup-health.json"), JsonSerializer.Serialize(new
        {
            schema = "forge.backup-health/v1", status = "Healthy", message = "Local backup created and validated.", checkedAt = DateTimeOffset.UtcNow, archive, destinations = Array.Empty<object>()
        }));

        var listed = await new AnvilBackupService(_directory).GetBackupsAsync();

        Assert.Equal(2, listed.Count);
        Assert.Equal(("Acme", organizationId, "VALIDATED"), (listed[0].CompanyName, listed[0].OrganizationId, listed[0].Validation));
        Assert.Equal(new DateTimeOffset(2026, 12, 1, 2, 0, 0, TimeSpan.Zero), listed[0].CreatedAt);
        Assert.Equal(("Unknown", null, "VALIDATION REQUIRED"), (listed[1].CompanyName, listed[1].OrganizationId, listed[1].Validation));
    }

    private static void Write(ZipArchive zip, string name, string content)
    {
        using var writer = new StreamWriter(zip.CreateEntry(name).Open());
        writer.Write(content);
    }
}
