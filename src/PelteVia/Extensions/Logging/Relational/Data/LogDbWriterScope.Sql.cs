/*
 * Holds the commands with which a writer adds entry scopes, entries, exception classes, exceptions
 * and their keyed data to one session. Entry and exception inserts return their generated id
 * through RETURNING, so they are select commands. That id then keys the entryData and exData rows
 * and fills an entry's idEx.
 */
using Microsoft.Data.Sqlite;
using PelteVia.Data.SQLite;

namespace PelteVia.Extensions.Logging.Relational.Data;

internal sealed partial class LogDbWriterScope {
	/// <summary>
	/// Fills the idSession parameter of the scope, entry, class and exception inserts.
	/// </summary>
	public long SessionId { get; }

	private readonly Defined<SqliteCommand> _cmdUpsertEntryScope;
	private readonly Defined<SqliteSelectCommand> _cmdInsertEntry;
	private readonly Defined<SqliteCommand> _cmdSetEntryData;
	private readonly Defined<SqliteCommand> _cmdUpsertExClass;
	private readonly Defined<SqliteSelectCommand> _cmdInsertEx;
	private readonly Defined<SqliteCommand> _cmdSetExData;

	/// <summary>
	/// Recording a scope id again in the same session replaces its name and timestamp.
	/// </summary>
	private const string UpsertEntryScopeSql = """
		INSERT INTO entryScopes (idSession, id, name, timestamp) VALUES (@idSession, @id, @name, @timestamp)
		ON CONFLICT (idSession, id) DO UPDATE SET name = excluded.name, timestamp = excluded.timestamp
		""";

	private const string InsertEntrySql = """
		INSERT INTO entries (idSession, level, timestamp, source, message, idScope, idEx)
		VALUES (@idSession, @level, @timestamp, @source, @message, @idScope, @idEx) RETURNING id
		""";

	private const string SetEntryDataSql = """
		INSERT INTO entryData (idEntry, key, data, dataKind) VALUES (@idEntry, @key, @data, @dataKind)
		ON CONFLICT (idEntry, key) DO UPDATE SET data = excluded.data, dataKind = excluded.dataKind
		""";

	// Nessuna riga scritta quando la classe è già registrata nella sessione.
	private const string UpsertExClassSql = """
		INSERT INTO exClasses (idSession, fqdn, parentFqdn) VALUES (@idSession, @fqdn, @parentFqdn)
		ON CONFLICT (idSession, fqdn) DO NOTHING
		""";

	/// <summary>
	/// idInner takes an id already returned by this insert, so an exception chain is written
	/// innermost first.
	/// </summary>
	private const string InsertExceptionSql = """
		INSERT INTO exceptions (idSession, classFqdn, idInner, message, stackTrace, source, hresult, asString)
		VALUES (@idSession, @classFqdn, @idInner, @message, @stackTrace, @source, @hresult, @asString) RETURNING id
		""";

	/// <summary>
	/// A repeated key for the same exception replaces its data and kind rather than adding a row.
	/// </summary>
	private const string SetExDataSql = """
		INSERT INTO exData (idEx, key, data, dataKind) VALUES (@idEx, @key, @data, @dataKind)
		ON CONFLICT (idEx, key) DO UPDATE SET data = excluded.data, dataKind = excluded.dataKind
		""";
}
