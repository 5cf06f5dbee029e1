using Microsoft.Data.Sqlite;
using PelteVia.Data.Migration;
#if NETCOREAPP3_1_OR_GREATER
using PelteVia.Data.SQLite.Command;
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
