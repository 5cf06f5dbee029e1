using Microsoft.Data.Sqlite;
using PelteVia.Data.Migration;
#if NETCOREAPP3_1_OR_GREATER
#endif

namespace PelteVia.Data.SQLite.Migration;

#if NETCOREAPP3_1_OR_GREATER
public abstract partial class SqliteMigration : BaseDbMigration<
    SqliteMigration.ISqliteMigrationContext,
    SqliteTransaction,
    SqliteCommand,
    SqliteParameter,
    SqliteDataReader>
{
    private partial class SqliteMigrationContext
    {
        public SqliteMigrationContext(in DbCommandScopeOptions options) : this(new SqliteMigrationContextScope(in options))
        {
        }

        private SqliteMigrationContext(SqliteMigrationContextScope scope) : base(scope)
        {
            Scope = scope;
        }

        /// <summary>
        /// The scope that creates the context's commands in the migration's transaction.
        /// </summary>
        private SqliteMigrationContextScope Scope { get; }
    }

    private class SqliteMigrationContextScope : SqliteCommandScope
    {
        public SqliteMigrationContextScope(in DbCommandScopeOptions options)
            : base(options)
        {
        }

        public new SqliteCommand CreateCommand(string sql, params SqliteParameter[] parameters)
        {
            return base.CreateCommand(sql, parameters);
        }

        public new SqliteSelectCommand CreateSelectCommand(string sql, params SqliteParameter[] parameters)
        {
            return base.CreateSelectCommand(sql, parameters);
        }
    }
}
#endif
