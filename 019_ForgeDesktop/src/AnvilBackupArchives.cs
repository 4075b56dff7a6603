/*
 * Defines records for backup health, per-destination replication status and archive details, plus
 * two backup providers told apart by their Type string. The local-storage provider finishes at
 * once without copying, while the synchronized-folder provider copies the archive by file name
 * into the destination folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Forge.Desktop;

public sealed record AnvilBackupHealth(
    string Schema,
    string Status,
    string Message,
    DateTimeOffset CheckedAt,
    string? Archive,
    IReadOnlyList<BackupReplicationHealth>? Destinations);

public sealed record BackupReplicationHealth(
    string Provider,
    string Name,
    string Status,
    string? Message = null,
    DateTimeOffset? CompletedAt = null);

public sealed record AnvilBackupArchive(
    string Path,
    string FileName,
    long Length,
    DateTimeOffset CreatedAt,
    string Validation,
    string? CompanyName,
    Guid? OrganizationId);

public sealed class LocalStorageBackupProvider : IBackupProvider
{
    public string Type => "LocalStorage";

    /// <summary>
    /// Does nothing with the archive or destination and returns an already completed task.
    /// </summary>
    public Task ReplicateAsync(string localArchive, BackupDestinationConfiguration destination, CancellationToken cancellationToken = default) =>
        Task.CompletedTask;
}

public sealed class SynchronizedFolderBackupProvider(string type) : IBackupProvider
{
    public string Type { get; } = type;

    public Task ReplicateAsync(string localArchive, BackupDestinationConfiguration destination, CancellationToken cancellationToken = default)
    {
        // A null, empty or whitespace-only path fails before any folder is created, naming the
        // destination.
        if (string.IsNullOrWhiteSpace(destination.Path))
            throw new InvalidOperationException($"{destination.Name} requires a synchronized destination folder.");

        Directory.CreateDirectory(destination.Path);
        // Overwrite is on, so replicating the same archive again replaces the earlier copy instead
        // of throwing.
        File.Copy(localArchive, Path.Combine(destination.Path, Path.GetFileName(localArchive)), true);
        return Task.CompletedTask;
    }
}
