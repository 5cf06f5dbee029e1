/*
 * Creates and caches one Firebird pool per year id, where id 0 is the latest data database and any
 * other id names a year database. Pools are built on first request and reused after that. Selected
 * follows the session's current year each time it is read. Disposing the factory disposes and
 * forgets every cached pool.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ALVERO.Data.Abstractions;
using ALVERO.Hosting;
using PelteVia;
using EvoWorkhorse.Abstractions;
using EvoWorkhorse.Abstractions.Data;
using EvoWorkhorse.Abstractions.Data.Abstractions;
using EvoWorkhorse.Abstractions.Data.Migrations;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Logging;

namespace ALVERO.Data.Internals.Evo;

internal class EvoDatabasePoolFactory : IEvoDatabasePool
{
    private IAlveroHost AlveroHost { get; }

    private IEnumerable<EvoDatabaseMigrator> Migrators { get; set; }

    private readonly ConcurrentDictionary<ushort, PoolAnnata> _annate = new();

    public EvoDatabasePoolFactory(
            IAlveroHost                               alveroHost,
            ILoggerFactory                         loggerFactory,
            IEnumerable<EvoDatabaseMigrator> userMigrators)
    {
        // Registers the code-page provider, which .NET needs before it can use the WIN1252 charset
        // that the pools set.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);  
        
        AlveroHost = alveroHost;
        Migrators = userMigrators;

        // Latest is the same cached instance that GetAnnata(0) returns.
        Latest = GetAnnata(0);
    }


    public PoolAnnata Latest { get; }
    
    public PoolAnnata Selected => GetAnnata(AlveroHost.EvoSession.EvoAnno);
    
    public PoolAnnata GetAnnata(ushort idAnno)
    {
        return _annate.GetOrAdd(idAnno, _ => new PoolAnnata(this, idAnno));
    }

    IDatabasePool IEvoDatabasePool.Latest => Latest;

    IDatabasePool IEvoDatabasePool.Selected => Selected;

    IDatabasePool IEvoDatabasePool.GetAnnata(ushort idAnno) => GetAnnata(idAnno);

    public void Dispose()
    {
        _annate.Values.DisposeAll();
        _annate.Clear();
    }

    internal class PoolAnnata : BaseFbDatabasePool
    {
        private EvoDatabasePoolFactory Parent { get; }
        
        public PoolAnnata(EvoDatabasePoolFactory parent, ushort anno)
            : base(parent.AlveroHost)
        {
            Parent = parent;

            var evoSession = parent.AlveroHost.EvoSession;

            if (IsNetworked)
            {
                // For example, EvoAz 3 gives Az3Anno2024 for anno 2024 and Az3Dati for anno 0.
                Builder.Database = anno > 0
                                    ? $"Az{evoSession.EvoAz}Anno{anno}"
                                    : $"Az{evoSession.EvoAz}Dati";
            }
            else
            {
                // Locally the file is EVOLUTION.FDB inside the session path for the Anno{anno} or
                // Dati folder.
                Builder.Database = evoSession.GetAzPath($"{(anno > 0 ? $"Anno{anno}" : "Dati")}",
                                                        "EVOLUTION.FDB");
            }

            Builder.Charset  = "WIN1252";

            // Year pools skip migrators marked LatestOnly, so those run only against the anno 0
            // database.
            Migrators = anno == 0 ? parent.Migrators : parent.Migrators.Where(p => !p.LatestOnly);
        }
    }
}
