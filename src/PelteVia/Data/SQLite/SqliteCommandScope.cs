using PelteVia.Data.Internals;
using PelteVia.Linq;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;

namespace PelteVia.Data.SQLite
{
    /// <summary>
    /// Rappresenta uno scope attorno ad un comando utilizzabile con <see cref="SqliteConnection"/>
    /// </summary>
    public class SqliteCommandScope : DbCommandScope<SqliteConnection, SqliteTransaction, SqliteCommand, SqliteParameter, SqliteDataReader, SqliteSelectCommand>
    {
        /// <summary>
        /// Inizializza un nuovo scope di comando SQLite
        /// </summary>
        /// <param name="options">Opzioni per il nuovo <see cref="SqliteCommandScope"/></param>
        public SqliteCommandScope(in DbCommandScopeOptions options) : base(in options)
        { }

        /// <inheritdoc cref="DbCommandScope{TConnection, TTransaction, TCommand, TParameter, TReader, TSelectCommand}.CreateSelectCommand(string, IEnumerable{TParameter})"/>
        [Obsolete("Preferire DefineSelectCommand) a CreateSelectCommand", DiagnosticId = "XDK2001")]
        protected override SqliteSelectCommand CreateSelectCommand(string sql, IEnumerable<SqliteParameter>? parameters)
        {
            // The parameters are turned into one collection that both commands share, so the
            // select and its count get the same values.
            var c_parameters = parameters.AsCollection<SqliteParameter>(null);
            var command = CreateCommand(sql, c_parameters);
            // The count command is derived from the select SQL, so both see the same filter and
            // parameters. The pair lets callers read a page and a total row count together.
            var command_count = CreateCommand(DbHelpers.DefaultSqlCount(sql), c_parameters);
            return new(command, command_count);
        }
    }
}
