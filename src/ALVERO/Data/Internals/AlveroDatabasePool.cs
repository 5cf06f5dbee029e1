/*
 * Firebird pool for the ALVERO database, whose path lives in a shared connection builder that is
 * read and written only under a lock on it. InitAsync points the builder at a path with the
 * session's server credentials, tries to create the database, then opens a system connection.
 * GetPathAsync and GetNameAsync read the configured path, waiting for the host's boot to finish
 * when no path is set yet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using PelteVia.IO;
using ALVERO.Data.Abstractions;
using ALVERO.Hosting;
using EvoWorkhorse.Abstractions.Data;
using EvoWorkhorse.Abstractions.Data.Abstractions;
using EvoWorkhorse.Abstractions.Data.Migrations;
using FirebirdSql.Data.FirebirdClient;
using PelteVia;
using EvoWorkhorse.Abstractions;
using PelteVia.Threading;

namespace ALVERO.Data.Internals;

internal class AlveroDatabasePool : BaseFbDatabasePool, IAlveroDatabasePool
{
    private readonly IAlveroHost _alveroHost;


    public AlveroDatabasePool(IAlveroHost alveroHost, IEnumerable<AlveroDatabaseMigrator> userMigrators)
        : base(alveroHost)
    {
        _alveroHost   = alveroHost;
        // The registered ALVERO migrators become this pool's migrator set.
        Migrators = userMigrators;
    }

    internal async Task<FbConnection> InitAsync(
            string path,
            CancellationToken cancellationToken)
    {
        string connStr;

        lock (Builder)
        {
            Builder.UserID   = EvoSession.FbSrvUser;
            Builder.Password = EvoSession.FbSrvPassword;
            Builder.Database = path;

            connStr = GetSysConnectionString();
        }

        // A failed create is kept rather than thrown, so a database already at the path can still
        // be opened.
        Exception? createDatabaseEx = null;

        try
        {
            await FbConnection.CreateDatabaseAsync(connStr, cancellationToken: cancellationToken)
                              .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            createDatabaseEx = ex;
        }

        try
        {
            return await OpenSysConnectionAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Only when both steps fail are the two errors reported together, with the open
            // failure first.
            if (createDatabaseEx is { })
            {
                throw new AggregateException(ex, createDatabaseEx);
            }

            throw;
        }
    }

    public async ValueTask<PathString> GetPathAsync(CancellationToken cancellationToken = default)
    {
        lock (Builder)
        {
            var currentPath = Builder.Database;

            // A null or empty path leads to the boot wait below.
            if (currentPath is { Length: > 0 })
            {
                return currentPath;
            }
        }
        
        // No await may sit inside a lock, so the builder is released while boot runs and locked
        // again to read the path it leaves.
        await _alveroHost.Bootstrapper
                      .BootAsync(cancellationToken)
                      .WaitAsync(cancellationToken)
                      .ConfigureAwait(false);

        lock (Builder)
        {
            return Builder.Database;
        }
    }

    public async ValueTask<string> GetNameAsync(CancellationToken cancellationToken = default)
    {
        var path = await GetPathAsync(cancellationToken)
                .ConfigureAwait(false);

        // For example, a path ending in ALVERO.FDB yields ALVERO.
        return Path.GetFileNameWithoutExtension(path);
    }
}
