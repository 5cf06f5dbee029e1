/*
 * Binds the generic migration base to SQLite types. The constructor hands the base a factory that
 * turns the migration's transaction into command-scope options and wraps them in a private
 * context. That context exposes the SQLite transaction and creates commands through its scope,
 * wrapping each one in RegisterStackTrace.
 */
using Microsoft.Data.Sqlite;
using PelteVia.Data.Migration;
using PelteVia.Threading;

namespace PelteVia.Data.SQLite.Migration;

/// <summary>Fornisce un'implementazione per le migrazioni da database SQLite.</summary>
public abstract partial class SqliteMigration : BaseDbMigration<SqliteMigration.ISqliteMigrationContext, SqliteTransaction, SqliteCommand, SqliteParameter, SqliteDataReader>
{
    /// <summary>Inizializza la classe, usando un metodo di inizializzazione di default che crea un <see cref="ISqliteMigrationContext"/> a partire dalla transazione della migrazione.</summary>
    protected SqliteMigration()
        : base((transaction) => {
            DbCommandScopeOptions options = transaction.BeginScope();

            // The scope options are passed by reference with in, so the struct is not copied.
            return new SqliteMigrationContext(in options);
        })
    { }

    public interface ISqliteMigrationContext : IDbMigrationContext, IDbCommandScope
    {
        /// <summary>
        /// Hides the base interface's Transaction with the SQLite-typed one; the explicit
        /// implementation below returns the inherited value.
        /// </summary>
        new SqliteTransaction Transaction { get; }

        SqliteCommand CreateCommand(string sql, params SqliteParameter[] parameters);
        SqliteSelectCommand CreateSelectCommand(string sql, params SqliteParameter[] parameters);
    }

    private partial class SqliteMigrationContext : BaseDbMigrationContext, ISqliteMigrationContext
    {
        SqliteTransaction ISqliteMigrationContext.Transaction => Transaction;

        public override SqliteCommand CreateCommand(string sql, params SqliteParameter[] parameters) => RegisterStackTrace(Scope.CreateCommand(sql, parameters));

        public SqliteSelectCommand CreateSelectCommand(string sql, params SqliteParameter[] parameters) => RegisterStackTrace(Scope.CreateSelectCommand(sql, parameters));

        /// <summary>
        /// The base class's select hook delegates to the public CreateSelectCommand, so both routes
        /// build the command the same way.
        /// </summary>
        protected override DbSelectCommand<SqliteCommand, SqliteDataReader> OnCreateSelectCommand(string sql, params SqliteParameter[] parameters) => RegisterStackTrace(CreateSelectCommand(sql, parameters));
    }
}
