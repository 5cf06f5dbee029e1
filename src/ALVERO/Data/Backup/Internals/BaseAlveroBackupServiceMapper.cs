/*
 * Abstract base that sends both backup hooks to two subclass overrides, OnPreBackupAsync and
 * OnPostRestoreAsync. Calls made directly through IAlveroBackupService and handlers registered on
 * SetcPipeOptions in Map reach the same overrides, so a subclass writes each hook only once.
 */
using PelteVia.SeTC;
using PelteVia.SeTC.Options;

namespace ALVERO.Data.Backup.Internals;

public abstract class BaseAlveroBackupServiceMapper : IAlveroBackupServiceMapper
{
    protected abstract Task OnPreBackupAsync(CancellationToken cancellationToken = default);
    protected abstract Task OnPostRestoreAsync(CancellationToken cancellationToken = default);

    Task IAlveroBackupService.PreBackupAsync(CancellationToken cancellationToken)
        => this.OnPreBackupAsync(cancellationToken);

    Task IAlveroBackupService.PostRestoreAsync(CancellationToken cancellationToken)
        => this.OnPostRestoreAsync(cancellationToken);

    public void Map(SetcPipeOptions options)
    {
        if (options is null)
            throw new ArgumentNullException(nameof(options));

        // The request object is ignored and only the cancellation token is forwarded. The name
        // string equals the SetcConvention value on PreBackupParams.
        options.Map<PreBackupParams>(
            (req, cancellationToken) => this.OnPreBackupAsync(cancellationToken),
            "ALVERO.Data.Backup.Internals.AlveroBackupService.PreBackup"
        );

        options.Map<PostRestoreParams>(
            (req, cancellationToken) => this.OnPostRestoreAsync(cancellationToken),
            "ALVERO.Data.Backup.Internals.AlveroBackupService.PostRestore"
        );
    }

    /// <summary>
    /// Empty private records act only as type keys for the Map calls, and their convention strings
    /// match the names passed there.
    /// </summary>
    [SetcConvention("ALVERO.Data.Backup.Internals.AlveroBackupService.PreBackup")]
    private record PreBackupParams;

    [SetcConvention("ALVERO.Data.Backup.Internals.AlveroBackupService.PostRestore")]
    private record PostRestoreParams;
}
