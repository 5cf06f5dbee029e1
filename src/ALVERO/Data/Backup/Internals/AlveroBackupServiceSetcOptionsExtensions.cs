/*
 * Extension that passes a backup-service mapper to SetcPipeOptions.Map and returns the same
 * options instance, so calls can be chained. A null argument throws ArgumentNullException before
 * anything is mapped.
 */
using PelteVia.SeTC;
using PelteVia.SeTC.Options;

namespace ALVERO.Data.Backup.Internals;

public static class AlveroBackupServiceSetcOptionsExtensions
{
    public static TOptions MapAlveroBackupService<TOptions>(
        this TOptions options,
        IAlveroBackupServiceMapper mapper
    ) where TOptions : SetcPipeOptions
    {
        if (options is null)
            throw new ArgumentNullException(nameof(options));

        if (mapper is null)
            throw new ArgumentNullException(nameof(mapper));

        options.Map(mapper);
        return options;
    }
}
