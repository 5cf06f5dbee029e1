/*
 * Boots the application against two Firebird databases. Construction stores injected collaborators
 * and opens the General section of Evolution.ini under the session root. OnBootAsync runs the
 * local boot, then reads the Evo database path to find the server root in BootInfo. It then
 * migrates and identifies the Evo database while the ALVERO database is initialised beside it.
 * Last, it runs each registered boot stage in turn.
 */
using EvoWorkhorse.Abstractions.Bootstrap;
using PelteVia;
using PelteVia.Data;
using PelteVia.Data.Firebird;
using PelteVia.Data.Firebird.Migration;
using PelteVia.Extensions.DependencyInjection;
using PelteVia.Formats.Ini;
using PelteVia.IO;
using PelteVia.Threading;
using ALVERO.Data.Internals;
using ALVERO.Data.Internals.Bootstrap;
using ALVERO.Data.Internals.Bootstrap.Sql;
using ALVERO.Data.Internals.Evo;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ALVERO.Bootstrap;

internal partial class AlveroBootstrapper : BaseAlveroBootstrapper
{
    private readonly IniFileSection _appIni;
    private readonly EvoDatabaseBootMigrator _evoBootMigrator;
    private readonly IEnumerable<IAlveroBootStage> _bootStages;
    /// <summary>
    /// The pools are wrapped in Lazy so they are only built on the first read through the
    /// properties below.
    /// </summary>
    private readonly Lazy<EvoDatabasePoolFactory> _evoDbPool;
    private readonly Lazy<AlveroDatabasePool> _alveroDbPool;

    private EvoDatabasePoolFactory EvoDbPool => _evoDbPool.Value;

    private AlveroDatabasePool AlveroDbPool => _alveroDbPool.Value;
    
    public AlveroBootstrapper(
          EvoSession evoSession
        , ILogger<AlveroBootstrapper> log
        , EvoDatabaseBootMigrator evoBootMigrator
        , IEnumerable<IAlveroBootStage> bootStages
        , Lazy<EvoDatabasePoolFactory> evoDbPool
        , Lazy<AlveroDatabasePool> alveroDbPool
        )
        : base(evoSession, log)
    {
        _evoBootMigrator = evoBootMigrator;
        _bootStages = bootStages;
        _evoDbPool = evoDbPool;
        _alveroDbPool = alveroDbPool;

        // Starts from the Evolution defaults but stores binary values as XML.
        var iniOptions = new IniFileOptions(IniFileOptionsDefaults.Evolution)
        {
            BinaryDataFormat = BlobRepresentation.Xml,
        };
        var file = new IniFile(Session.EvoRoot / "Evolution.ini") { Options = iniOptions };
        _appIni = new IniFileSection(file, "General");
    }

    /// <summary>
    /// Order matters: the server root found by PreBootEvoAsync is needed by BootAlveroAsync, and the
    /// registered stages run only after both databases are ready.
    /// </summary>
    protected override async ValueTask OnBootAsync(BootInfo bootInfo, CancellationToken cancellationToken)
    {
        BootLocal(bootInfo);

        await PreBootEvoAsync(bootInfo, cancellationToken).ConfigureAwait(false);

        // Both tasks start before either is awaited, so the Evo migration and the ALVERO
        // initialisation run at the same time.
        var evoTask = BootAsync(bootInfo, cancellationToken);
        var alveroTask = BootAlveroAsync(bootInfo, cancellationToken);

        await Task.WhenAll(alveroTask, evoTask).ConfigureAwait(false);

        // Stages run one at a time, in the order the container yields them, and each waits for the
        // previous one.
        foreach (var stage in _bootStages)
            await stage.BootAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task BootAsync(BootInfo bootInfo, CancellationToken cancellationToken)
    {
        // Uses the system connection from the latest pool, since the migrator runs on it before
        // anything else reads the database.
        await using var evoConn = (await EvoDbPool.Latest.OpenSysConnectionAsync(cancellationToken).ConfigureAwait(false)).AsLibAwaitable();
        
        await _evoBootMigrator.RunAsync((FbConnection)evoConn, cancellationToken).ConfigureAwait(false);

        // The GUID is read in a scope opened with the boot scope's own transaction options, after
        // the migration has finished.
        var opts = await evoConn.Value.BeginScopeAsync(EvoSqlBootScope.TransactionOptions, cancellationToken: cancellationToken);
        await using var scope = new EvoSqlBootScope(opts);
        bootInfo.DatabaseGuid = await scope.ReadGuidAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task BootAlveroAsync(BootInfo bootInfo, CancellationToken cancellationToken)
    {
        // With EvoAz 3, the file opened is <server root>/Az3/Dati/ALVERO.fdb; EvoSrvRoot must
        // already be set by PreBootEvoAsync.
        var conn = await AlveroDbPool.InitAsync((string)(bootInfo.EvoSrvRoot / $"Az{Session.EvoAz}" / @"Dati" /  "ALVERO.fdb"), cancellationToken).ConfigureAwait(false);
        // InitAsync's connection is only needed for initialisation, so it is released at once.
        await conn.DisposeAsync().ConfigureAwait(false);
    }
    
    private async Task PreBootEvoAsync(BootInfo bootInfo, CancellationToken cancellationToken)
    {
        var connection = await EvoDbPool.Latest.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        var opts = await ((System.Data.Common.DbConnection)connection).BeginScopeAsync(cancellationToken);
        await using var scope = new EvoSqlBootScope(opts);
        var dbPath = await scope.GetDbPathAsync(cancellationToken).ConfigureAwait(false);
        // The server root is three levels above the database file: for A/B/C/D.fdb this yields A.
        // A path with fewer parents throws.
        var evoSrv = dbPath.Parent?.Parent?.Parent ?? throw new InvalidOperationException("Errore nel determinare il percorso del database sul server.");
        bootInfo.EvoSrvRoot = evoSrv;
    }
}
