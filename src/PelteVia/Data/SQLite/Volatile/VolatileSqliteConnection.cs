using Microsoft.Data.Sqlite;
using System;
using System.Threading;
using System.Threading.Tasks;
using PelteVia.Data.SQLite.Volatile.Internal;

namespace PelteVia.Data.SQLite.Volatile;

/// <summary>Rappresenta una connessione ottimizzata per essere usata da database SQLite temporanei in memoria o su file system.</summary>
public class VolatileSqliteConnection : SqliteConnection
{
    private readonly int _cacheSize;
    /// <summary>
    /// Worked example: 32 MiB = 33554432 bytes, divided by 1024 gives 32768, stored as -32768. A
    /// uint above int.MaxValue wraps negative when cast, flipping the sign.
    /// </summary>
    protected VolatileSqliteConnection(string connectionString, uint cacheSize)
        : base(connectionString) => _cacheSize = -((int)cacheSize / 1024);

    /// <summary>Inizializza la classe a partire da un <see cref="VolatileSqliteConnectionStringBuilder"/> specificato e da una dimensione della cache.</summary>
    /// <param name="builder">Il <see cref="VolatileSqliteConnectionStringBuilder"/> da cui generare la stringa di connessione.</param>
    public VolatileSqliteConnection(VolatileSqliteConnectionStringBuilder builder)
        : this(builder.ConnectionString, builder.CacheSize) { }

    /// <summary>
    /// Runs the volatile initialisation on every Open, so a connection that is closed and reopened
    /// is initialised again.
    /// </summary>
    public override void Open()
    {
        base.Open();

        // The scope takes ConnectionOwnership while only the init scope is disposed afterwards;
        // the connection must stay open when Open returns.
        DbCommandScopeOptions options = this.BeginScope(DbConnectionScopeFlags.ConnectionOwnership);
        using TempSqliteInitScope init = new(in options, _cacheSize);

        init.Invoke();
    }

    /// <summary>
    /// Async counterpart of Open, with the same order: open first, then initialise with the cache
    /// size.
    /// </summary>
    public override async Task OpenAsync(CancellationToken cancellationToken)
    {
        await base.OpenAsync(cancellationToken).ConfigureAwait(false);

        DbCommandScopeOptions options = await this.BeginScopeAsync(DbConnectionScopeFlags.ConnectionOwnership, cancellationToken);

        // Disposed asynchronously once the initialisation completes, whether it succeeds or
        // throws.
        await using (TempSqliteInitScope init = new(in options, _cacheSize))
        {
            await init.InvokeAsync(cancellationToken).ConfigureAwait(false);
        }
    }
}
