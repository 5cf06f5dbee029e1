/*
 * Supplies SqliteConnection instances on demand through a single Build method.
 */
using Microsoft.Data.Sqlite;

namespace PelteVia.Data.SQLite.Internals
{
    internal interface ISqliteConnectionFactory
    {
        SqliteConnection Build();
    }
}
