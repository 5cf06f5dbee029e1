/*
 * Declares the SQLite migration scope's create, select and insert commands and its task
 * identifier.
 */
using Microsoft.Data.Sqlite;

namespace PelteVia.Data.SQLite.Migration.Internals;

internal sealed partial class SqliteMigrationScope
{
    private SqliteCommand CreateTableCommand { get; }
    private SqliteSelectCommand SelectCommand { get; }
    private Defined<SqliteCommand> InsertCommand { get; }

    /// <inheritdoc/>
    public string? TaskId { get; set; }
}
