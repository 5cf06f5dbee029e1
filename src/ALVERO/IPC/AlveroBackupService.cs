/*
 * Pipe handler for backup notifications that passes them to the backup manager. A pre-backup
 * request runs a backup and a post-restore request runs a restore, both with null options.
 */
using ALVERO.Data.Backup;
using ALVERO.Data.Backup.Internals;

namespace ALVERO.IPC;

class AlveroBackupService : BaseAlveroBackupServiceMapper
{
    readonly AlveroBackupManager _alveroBackup;

    public AlveroBackupService(AlveroBackupManager alveroBackup)
    {
        _alveroBackup = alveroBackup;
    }

    protected override Task OnPreBackupAsync(CancellationToken cancellationToken = default)
    {
        // AsTask turns the manager's ValueTask into the Task the hook must return.
        return _alveroBackup.BackupAsync(options: null, cancellationToken).AsTask();
    }

    protected override Task OnPostRestoreAsync(CancellationToken cancellationToken = default)
    {
        return _alveroBackup.RestoreAsync(options: null, cancellationToken).AsTask();
    }
}
