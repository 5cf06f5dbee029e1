/*
 * Supplies SQLite migration scopes to the generic migration manager, in synchronous and
 * asynchronous forms. Each scope is opened on the given connection with a newly begun transaction
 * that the scope owns. The migration table is then created if needed, before the scope is handed
 * back. If table creation fails, the scope is disposed and the exception rethrown, so callers do
 * not receive a half-initialized scope.
 */
using PelteVia.Data.Internals;
using PelteVia.Data.Migration;
using PelteVia.Data.Migration.Internals;
using PelteVia.Data.SQLite.Migration.Internals;
using PelteVia.Linq;
using PelteVia.Threading;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace PelteVia.Data.SQLite.Migration
{
    /// <summary>
    /// Definisce un oggetto incaricato di gestire la migrazione dello schema di un database usato all'interno di una applicazione.
    /// </summary>
    public class SqliteMigrationManager : BaseDbMigrationManager<SqliteConnection, SqliteMigration>
    {
        /// <inheritdoc cref="BaseDbMigrationManager{TConnection, TMigration}.BaseDbMigrationManager(string, ILogger)"/>
        public SqliteMigrationManager(string tableName, ILogger? log = null) : base(tableName, log)
        { }

        /// <inheritdoc cref="BaseDbMigrationManager{TConnection, TMigration}.BeginMigrationScope(TConnection, bool)"/>
        protected override IDbMigrationScope BeginMigrationScope(SqliteConnection connection, bool writeLock)
        {
            // Starts from the options BeginScope returns and swaps in a transaction begun here,
            // flagged as owned so the scope is responsible for it.
            var options = connection.BeginScope(DbConnectionScopeFlags.Transaction) with
            {
                Transaction = connection.BeginTransaction(),
                OwnsTransaction = true
            };
            var vscope = new SqliteMigrationScope(options, TableName);
            // The caller never receives the scope if this throws, so it is disposed here before
            // rethrowing.
            try { vscope.TryCreateTable(); }
            catch { vscope.Dispose(false); throw; }
            return vscope;
        }

        /// <inheritdoc cref="BaseDbMigrationManager{TConnection, TMigration}.BeginMigrationScopeAsync(TConnection, bool, CancellationToken)"/>
        protected override async Task<IDbMigrationScope> BeginMigrationScopeAsync(SqliteConnection connection, bool writeLock, CancellationToken cancellationToken)
        {
            // Matches the synchronous setup, except that the base options are awaited; the
            // transaction itself is still begun synchronously.
            var options = await connection.BeginScopeAsync(DbConnectionScopeFlags.Transaction, cancellationToken) with
            {
                Transaction = connection.BeginTransaction(),
                OwnsTransaction = true
            };
            var vscope = new SqliteMigrationScope(options, TableName);
            // As in the synchronous path, a failed table creation disposes the unreturned scope,
            // here asynchronously, before rethrowing.
            try { await vscope.TryCreateTableAsync(cancellationToken).ConfigureAwait(false); }
            catch (Exception) { await vscope.DisposeAsync(); throw; }
            return vscope;
        }
    }
}
