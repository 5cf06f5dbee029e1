/*
 * Contract for two cancellable async hooks, one for pre-backup work and one for post-restore work.
 */
namespace ALVERO.Data.Backup.Internals;

public interface IAlveroBackupService
{
    Task PreBackupAsync(CancellationToken cancellationToken = default);
    Task PostRestoreAsync(CancellationToken cancellationToken = default);
}
