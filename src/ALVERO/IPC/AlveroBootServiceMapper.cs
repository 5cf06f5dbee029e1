/*
 * Concrete boot handler working on one shared EvoSession. Pre-boot copies the client's access
 * values into the session. Get-boot-info first migrates the databases, then reports identifiers,
 * the metabase path and the build version. Get-boot-info reads EvoAnno from that session to decide
 * whether the selected year's database is migrated.
 */
using EvoWorkhorse.Abstractions.Bootstrap;

using EvoWorkhorse.Abstractions.Data;

using ALVERO.Bootstrap;
using ALVERO.Bootstrap.Internals;
using ALVERO.Hosting;

using Microsoft.Extensions.Logging;

namespace ALVERO.IPC;

class AlveroBootServiceMapper : BaseAlveroBootServiceMapper
{
    readonly IAlveroBootstrapper   _bootstrapper;
    readonly IEvoDatabasePool   _evoDb;
    readonly EvoSession         _evoSession;
    readonly IAlveroDatabasePool   _alveroDb;
    readonly IAlveroHost           _alveroHost;
    /// <summary>
    /// The logger uses the EvoSession category because its messages describe session updates.
    /// </summary>
    readonly ILogger<EvoSession> _sessionLog;

    public AlveroBootServiceMapper(
        IAlveroHost                   alveroHost,
        EvoSession                 evoSession,
        IAlveroBootstrapper           bootstrapper,
        IEvoDatabasePool           evoDb,
        IAlveroDatabasePool           alveroDb,
        ILogger<EvoSession>        sessionLog)
    {
        _alveroHost       = alveroHost;
        _evoSession    = evoSession;
        _bootstrapper  = bootstrapper;
        _evoDb         = evoDb;
        _alveroDb         = alveroDb;
        _sessionLog    = sessionLog;
    }

    /// <summary>
    /// The values are copied without checks, so empty defaults overwrite any earlier session
    /// values.
    /// </summary>
    protected override Task OnPreBootAsync(AlveroPreBootParams preBootParams, CancellationToken cancellationToken = default)
    {
        _sessionLog.LogDebug("Aggiornamento informazioni di accesso");

        _evoSession.EvoPiva              = preBootParams.EvoPiva;
        _evoSession.EvoLicense           = preBootParams.EvoLic;
        _evoSession.FbSrvUser            = preBootParams.FbUser;
        _evoSession.FbSrvPassword        = preBootParams.FbPswd;
        _evoSession.FbSrvSysPassword     = preBootParams.FbSysPswd;

        return Task.CompletedTask;
    }

    protected override async Task<AlveroBootInfo> OnGetBootInfoAsync(CancellationToken cancellationToken = default)
    {
        // The path is fetched before any migration starts; it is cast to string in the reply.
        var alveroDbPath       = await _alveroDb.GetPathAsync(cancellationToken).ConfigureAwait(false);

        // Avvio dei task di inizializzazione
        //
        var evoTask         = _evoDb.Latest.EnsureMigratedAsync(cancellationToken).AsTask();

        // Il database corrente è opzionale, se non è stata imposta nessuna
        // l'anno corrente (0), non deve essere inizializzato
        var curEvoTask      = _evoSession.EvoAnno == 0
                                ? Task.CompletedTask
                                : _evoDb.Selected.EnsureMigratedAsync(cancellationToken).AsTask();

        // All three migrations are started before any is awaited, so they run at the same time.
        // The combined wait then gathers them.
        var alveroTask         = _alveroDb.EnsureMigratedAsync(cancellationToken).AsTask();

        // Attesa della risoluzione dei task di inizializzazione
        // Per il momento, gli errori non sono gestiti:
        // Un errore di inizializzazione del database è reso disponibile
        // ai client.
        //
        await PelteVia.Threading.MultipleTasks.WhenAll(
            PelteVia.Threading.WhenAllExceptionPolicy.CancelUnobservedTasks,
            new[]
            {
                evoTask,
                curEvoTask,
                alveroTask
            });

        // Generazione informazioni di boot
        //
        string dirGuid = _bootstrapper.DirectoryGuid.ToString("D");
        // Format "D" gives the hyphenated form without braces; all three identifiers use it.
        string macGuid = _bootstrapper.MachineGuid.ToString("D");
        string dbxGuid = _bootstrapper.DatabaseGuid.ToString("D");


        // This line is reached only if the combined wait finished without throwing, so the info
        // describes migrated databases.
        return new AlveroBootInfo(
            directoryGuid:  dirGuid,
            machineGuid:    macGuid,
            databaseGuid:   dbxGuid,
            alveroMetabasePath:(string)alveroDbPath,
            alveroVersion:     _alveroHost.BuildVersion
        );
    }
}
