/*
 * Holds the SQL that creates the log schema and the commands that manage one session row. The
 * schema uses IF NOT EXISTS, so running it against an existing file leaves the tables as they are.
 * A session is inserted first and its returned id keys its data rows. It is then closed by
 * stamping the closing time.
 */
namespace PelteVia.Extensions.Logging.Relational.Data;

using Microsoft.Data.Sqlite;
using PelteVia.Data.SQLite;

internal sealed partial class LogDbSessionScope
{
    /// <summary>
    /// The insert returns the new id through RETURNING, so it runs as a select command to read that
    /// id.
    /// </summary>
    private readonly Defined<SqliteSelectCommand> _cmdInsertSession;
    private readonly Defined<SqliteCommand> _cmdSetSessionClosed;
    private readonly Defined<SqliteCommand> _cmdSetSessionData;

    /// <summary>
    /// Times are Unix milliseconds, data kinds the values of BinaryDataKind. An entry's scope is
    /// linked without a foreign key, so an entry never fails for a scope not written.
    /// </summary>
    private const string SqlInitSql = """
        CREATE TABLE IF NOT EXISTS sessions (id INTEGER PRIMARY KEY, name TEXT NOT NULL, timestamp INTEGER NOT NULL, closed INTEGER);
        CREATE TABLE IF NOT EXISTS sessionData (idSession INTEGER NOT NULL REFERENCES sessions(id), key TEXT NOT NULL, data BLOB, dataKind INTEGER NOT NULL, PRIMARY KEY (idSession, key));
        CREATE TABLE IF NOT EXISTS entryScopes (idSession INTEGER NOT NULL REFERENCES sessions(id), id INTEGER NOT NULL, name TEXT NOT NULL, timestamp INTEGER NOT NULL, PRIMARY KEY (idSession, id));
        CREATE TABLE IF NOT EXISTS exClasses (idSession INTEGER NOT NULL REFERENCES sessions(id), fqdn TEXT NOT NULL, parentFqdn TEXT, PRIMARY KEY (idSession, fqdn),
            FOREIGN KEY (idSession, parentFqdn) REFERENCES exClasses(idSession, fqdn));
        CREATE TABLE IF NOT EXISTS exceptions (id INTEGER PRIMARY KEY, idSession INTEGER NOT NULL REFERENCES sessions(id), classFqdn TEXT NOT NULL,
            idInner INTEGER REFERENCES exceptions(id), message TEXT, stackTrace TEXT, source TEXT, hresult INTEGER, asString TEXT,
            FOREIGN KEY (idSession, classFqdn) REFERENCES exClasses(idSession, fqdn));
        CREATE TABLE IF NOT EXISTS exData (idEx INTEGER NOT NULL REFERENCES exceptions(id), key TEXT NOT NULL, data BLOB, dataKind INTEGER NOT NULL, PRIMARY KEY (idEx, key));
        CREATE TABLE IF NOT EXISTS entries (id INTEGER PRIMARY KEY, idSession INTEGER NOT NULL REFERENCES sessions(id), level INTEGER NOT NULL, timestamp INTEGER NOT NULL,
            source TEXT NOT NULL, message TEXT, idScope INTEGER, idEx INTEGER REFERENCES exceptions(id));
        CREATE TABLE IF NOT EXISTS entryData (idEntry INTEGER NOT NULL REFERENCES entries(id), key TEXT NOT NULL, data BLOB, dataKind INTEGER NOT NULL, PRIMARY KEY (idEntry, key));
        """;

    /// <summary>
    /// closed is left out, so a new session stays NULL in that column until it is marked closed.
    /// </summary>
    private const string InsertSessionSql = "INSERT INTO sessions (name, timestamp) VALUES (@name, @timestamp) RETURNING id";

    /// <summary>
    /// The conflict target is the primary key of sessionData. Writing the same key twice replaces
    /// its data and kind with the proposed row's values in excluded, instead of failing.
    /// </summary>
    private const string SetSessionDataSql = """
        INSERT INTO sessionData (idSession, key, data, dataKind) VALUES (@id, @key, @data, @dataKind)
        ON CONFLICT (idSession, key) DO UPDATE SET data = excluded.data, dataKind = excluded.dataKind
        """;

    /// <summary>
    /// Stamps the closing time in Unix milliseconds; an id that matches no row changes nothing.
    /// </summary>
    private const string SetSessionClosedSql = "UPDATE sessions SET closed = @timestamp WHERE id = @id";
}
