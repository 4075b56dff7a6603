/*
 * Contracts for backup handling. A provider copies a local archive to a configured destination and
 * identifies itself by its Type string. The backup service reads and saves the policy, lists,
 * creates and validates archives, reports health and queues a restore for a given process id.
 * Health may come back null, so callers must handle a missing report.
 */
namespace Forge.Desktop;

public interface IBackupProvider
{
    string Type { get; }
    Task ReplicateAsync(string localArchive, BackupDestinationConfiguration destination, CancellationToken cancellationToken = default);
}

public interface IAnvilBackupService
{
    Task<AnvilBackupPolicy> GetPolicyAsync(CancellationToken cancellationToken = default);
    Task SavePolicyAsync(AnvilBackupPolicy policy, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<AnvilBackupArchive>> GetBackupsAsync(CancellationToken cancellationToken = default);
    Task<AnvilBackupArchive> CreateAsync(CancellationToken cancellationToken = default);
    Task<AnvilBackupArchive> ValidateAsync(string path, CancellationToken cancellationToken = default);
    Task<AnvilBackupHealth?> GetHealthAsync(CancellationToken cancellationToken = default);
    Task QueueRestoreAsync(string path, int administrationProcessId, CancellationToken cancellationToken = default);
}
