/*
 * Keeps the SQLite commands that write log-session rows: inserting a session and reading back its
 * id, storing a keyed data value on a session, and stamping a session's close time. The
 * constructor defines each command once, and the public methods reuse those definitions by passing
 * values in the same order the parameters were declared. InitializeSchema is static and works on a
 * bare connection: it switches journaling to WAL only when the connection is not already in WAL
 * mode, sets synchronous to normal, then runs the schema script, all as one batch.
 */
namespace PelteVia.Extensions.Logging.Relational.Data;

using PelteVia.Data;
using PelteVia.Data.SQLite;
using PelteVia.Extensions.Logging.Relational.Internals;
using PelteVia.Reusability.Specialized;
using Microsoft.Data.Sqlite;
using System.Data;

internal sealed partial class LogDbSessionScope : SqliteCommandScope
{
    /// <summary><inheritdoc cref="SqliteCommandScope(in DbCommandScopeOptions)"/></summary>
    public LogDbSessionScope(in DbCommandScopeOptions options)
            : base(in options)
    {
        // The definitions are built once per scope, so every later insert or update reuses them
        // instead of defining its command again.
        _cmdInsertSession = DefineInsertSessionSelectCommand();
        _cmdSetSessionClosed = DefineSetSessionClosedCommand();
        _cmdSetSessionData = DefineSetSessionDataCommand();
    }

    public static void InitializeSchema(SqliteConnection db)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = "PRAGMA journal_mode";
        using var cmdWrite = db.CreateCommand();
        using (var writer = ReusableStringWriter.Rent())
        {
            var journalMode = cmd.ExecuteScalar()?.ToString();
            if (!string.Equals(journalMode, "wal", StringComparison.InvariantCultureIgnoreCase))
            {
                writer.WriteLine("PRAGMA journal_mode = wal;");
            }

            writer.WriteLine($"PRAGMA synchronous = normal;");
            writer.WriteLine(SqlInitSql);
            cmdWrite.CommandText = writer.ToString();
        }
        // The batch text is captured into the command before the rented writer is disposed, so
        // running it here does not touch the writer.
        cmdWrite.ExecuteNonQuery();
    }

    /// <summary>
    /// The timestamp is stored as Unix milliseconds, and the result is read from the "id" column of
    /// the row that the insert's select returns.
    /// </summary>
    public long InsertSession(in RelationalLogSession session)
        => InsertSession(_cmdInsertSession, vName: session.Name, vTimestamp: session.Timestamp.ToUnixTimeMilliseconds())
            .Single(reader => DbDataReaderExtensions.GetFieldValue<long>(reader, "id"));

    /// <summary>
    /// Returns true when the update affects at least one row, so an id with no matching session
    /// gives false.
    /// </summary>
    public bool SetSessionData(long id, string key, Format.BinaryData? data)
        => SetSessionData(
                _cmdSetSessionData,
                vId: id,
                vKey: key,
                vData: data.ToDbValue(),
                vDataKind: data.ToDbValueKind()
            )
            .ExecuteNonQuery() > 0;

    /// <summary>
    /// With no closedAt, the current UTC time is used; for example, 1970-01-01T00:00:01Z is stored
    /// as 1000.
    /// </summary>
    public bool SetSessionClosed(long id, DateTimeOffset? closedAt = default)
        => SetSessionClosed(
                _cmdSetSessionClosed,
                vId: id,
                vTimestamp: (closedAt ?? DateTimeOffset.UtcNow).ToUnixTimeMilliseconds()
            )
            .ExecuteNonQuery() > 0;


    /// <summary>
    /// Values are bound by position, so the order here (name, then timestamp) must match the
    /// arguments that InsertSession passes.
    /// </summary>
    private Defined<SqliteSelectCommand> DefineInsertSessionSelectCommand() => DefineSelectCommand(
            InsertSessionSql,
            new SqliteParameter("@name", SqliteType.Text),
            new SqliteParameter("@timestamp", SqliteType.Integer)
        );

    private SqliteSelectCommand InsertSession(Defined<SqliteSelectCommand> cmdDef, object vName, object vTimestamp)
            => cmdDef(vName, vTimestamp);

    private Defined<SqliteCommand> DefineSetSessionDataCommand() => DefineCommand(
            SetSessionDataSql,
            new SqliteParameter("@id", SqliteType.Integer),
            new SqliteParameter("@key", SqliteType.Text),
            new SqliteParameter("@data", SqliteType.Blob),
            new SqliteParameter("@dataKind", SqliteType.Integer)
        );

    private SqliteCommand SetSessionData(Defined<SqliteCommand> cmdDef, object vId, object vKey, object? vData, object? vDataKind)
            => cmdDef(vId, vKey, vData, vDataKind);

    /// <summary>
    /// The timestamp is declared before the id here, and SetSessionClosed passes its values in that
    /// same order.
    /// </summary>
    private Defined<SqliteCommand> DefineSetSessionClosedCommand() => DefineCommand(
            SetSessionClosedSql,
            new SqliteParameter("@timestamp", SqliteType.Integer),
            new SqliteParameter("@id", SqliteType.Integer)
        );

    private SqliteCommand SetSessionClosed(Defined<SqliteCommand> cmdDef, object vTimestamp, object vId)
            => cmdDef(vTimestamp, vId);
}
