/*
 * Writes log records for one session into SQLite through six prepared commands covering entry
 * scopes, entries, entry data, exception classes, exceptions and exception data. The constructor
 * stores the session id and defines every command once. Each public method then binds its
 * arguments into one of those definitions by position and executes it. Each private Define method
 * declares parameter names and SQLite types, and its matching private binder passes a value array
 * in that same order, so the two lists must stay aligned. The two insert methods return the id
 * column of their result row, which callers pass back as entry, parent or exception ids.
 */
using Microsoft.Data.Sqlite;
using System.Data.Common;
using PelteVia.Data;
using PelteVia.Data.SQLite;
using PelteVia.RPC.Json;
using Microsoft.Extensions.Logging;
using PelteVia.Extensions.Logging.Relational.Format;
using PelteVia.Extensions.Logging.Relational.Internals;
using static PelteVia.Data.DbDataReaderExtensions;

namespace PelteVia.Extensions.Logging.Relational.Data;

internal sealed partial class LogDbWriterScope : SqliteCommandScope {
	public LogDbWriterScope(long sessionId, in DbCommandScopeOptions options)
		: base(in options) {
		SessionId = sessionId;
				_cmdUpsertEntryScope = DefineUpsertEntryScopeCommand();
				_cmdInsertEntry = DefineInsertEntrySelectCommand();
				_cmdSetEntryData = DefineSetEntryDataCommand();
				_cmdUpsertExClass = DefineUpsertExClassCommand();
				_cmdInsertEx = DefineInsertExceptionSelectCommand();
				_cmdSetExData = DefineSetExDataCommand();
	}

		#region UpsertEntryScope
		public void UpsertEntryScope(in RelationalLogScope scope) {
			// The scope timestamp is stored as Unix milliseconds, so 1970-01-01T00:00:01Z becomes
			// 1000.
			DbCommand cmd = UpsertEntryScope(_cmdUpsertEntryScope, SessionId, scope.Id, scope.Name, scope.Timestamp.ToUnixTimeMilliseconds());
			cmd.ExecuteNonQuery();
		}
		#endregion


		#region InsertEntry
		public long InsertEntry(string category, RelationalLogScope? scope, DateTimeOffset timestamp, LogLevel level, string formattedMessage, long? idEx) {
			// The level enum is bound as its integer value, a null scope binds a null @idScope,
			// and idEx is the same kind of id that InsertException returns.
			PelteVia.Data.SQLite.SqliteSelectCommand cmd = InsertEntry(_cmdInsertEntry, SessionId, (int)level, timestamp.ToUnixTimeMilliseconds(), category, formattedMessage, scope?.Id, idEx);
			// Reads the id column of the result row; that value is what SetEntryData expects as
			// entryId.
			return cmd.Single(static reader => reader.GetFieldValue<long>("id"));
		}
		#endregion


		#region SetEntryData
		public void SetEntryData(long entryId, string name, BinaryData? data) {
			// Value and kind are both derived from the same data argument, so the stored blob and
			// its kind code always describe one object.
			DbCommand cmd = SetEntryData(_cmdSetEntryData, entryId, name, data.ToDbValue(), data.ToDbValueKind());
			cmd.ExecuteNonQuery();
		}
		#endregion


		#region UpsertExClass
		public bool UpsertExClass(string fqdn, string? parentFqdn) {
			SqliteCommand cmd = UpsertExClass(_cmdUpsertExClass, SessionId, fqdn, parentFqdn);
			// Returns true only when the statement reports at least one affected row, so false
			// means the call changed no row.
			return cmd.ExecuteNonQuery() > 0;
		}
		#endregion


		#region InsertException
		public long InsertException(JsonInterpolatedException jex, long? parentId) {
			// parentId is bound to @idInner, and the full ToString text is stored beside the
			// message, stack trace, source and HResult.
			PelteVia.Data.SQLite.SqliteSelectCommand cmd = InsertException(_cmdInsertEx, SessionId, jex.FullClassName, parentId, jex.Message, jex.StackTrace, jex.Source, jex.HResult, jex.ToString());
			// The returned id is what SetExData takes as exId and what a later InsertException
			// call can take as parentId.
			return cmd.Single(static reader => reader.GetFieldValue<long>("id"));
		}
		#endregion


		#region SetExData
		public void SetExData(long exId, string key, BinaryData? data) {
			DbCommand cmd = SetExData(_cmdSetExData, exId, key, data.ToDbValue(), data.ToDbValueKind());
			cmd.ExecuteNonQuery();
		}
		#endregion


		#region Create
		private Defined<SqliteCommand> DefineUpsertEntryScopeCommand() {
			return DefineCommand(
				UpsertEntryScopeSql,

				new SqliteParameter("@idSession", SqliteType.Integer),
				new SqliteParameter("@id", SqliteType.Integer),
				new SqliteParameter("@name", SqliteType.Text),
				new SqliteParameter("@timestamp", SqliteType.Integer)
			);
		}


		/// <summary>
		/// Values follow the parameter order declared in DefineUpsertEntryScopeCommand; reordering
		/// one list without the other binds values under the wrong names.
		/// </summary>
		private SqliteCommand UpsertEntryScope(Defined<SqliteCommand> cmdDef, object? vIdSession, object? vId, object? vName, object? vTimestamp) {
			return cmdDef(new object?[] { vIdSession, vId, vName, vTimestamp });
		}


		private Defined<SqliteSelectCommand> DefineInsertEntrySelectCommand() {
			return DefineSelectCommand(
				InsertEntrySql,

				new SqliteParameter("@idSession", SqliteType.Integer),
				new SqliteParameter("@level", SqliteType.Integer),
				new SqliteParameter("@timestamp", SqliteType.Integer),
				new SqliteParameter("@source", SqliteType.Text),
				new SqliteParameter("@message", SqliteType.Text),
				new SqliteParameter("@idScope", SqliteType.Integer),
				new SqliteParameter("@idEx", SqliteType.Integer)
			);
		}


		/// <summary>
		/// The seven values match the seven parameters of DefineInsertEntrySelectCommand in
		/// declaration order.
		/// </summary>
		private SqliteSelectCommand InsertEntry(Defined<SqliteSelectCommand> cmdDef, object? vIdSession, object? vLevel, object? vTimestamp, object? vSource, object? vMessage, object? vIdScope, object? vIdEx) {
			return cmdDef(new object?[] { vIdSession, vLevel, vTimestamp, vSource, vMessage, vIdScope, vIdEx });
		}


		private Defined<SqliteCommand> DefineSetEntryDataCommand() {
			// @data is typed Blob and @dataKind Integer; they receive the results of ToDbValue and
			// ToDbValueKind.
			return DefineCommand(
				SetEntryDataSql,

				new SqliteParameter("@idEntry", SqliteType.Integer),
				new SqliteParameter("@key", SqliteType.Text),
				new SqliteParameter("@data", SqliteType.Blob),
				new SqliteParameter("@dataKind", SqliteType.Integer)
			);
		}


		/// <summary>
		/// Binds entry id, key, value and kind in the order DefineSetEntryDataCommand declares
		/// them.
		/// </summary>
		private SqliteCommand SetEntryData(Defined<SqliteCommand> cmdDef, object? vIdEntry, object? vKey, object? vData, object? vDataKind) {
			return cmdDef(new object?[] { vIdEntry, vKey, vData, vDataKind });
		}


		private Defined<SqliteCommand> DefineUpsertExClassCommand() {
			return DefineCommand(
				UpsertExClassSql,

				new SqliteParameter("@idSession", SqliteType.Integer),
				new SqliteParameter("@fqdn", SqliteType.Text),
				new SqliteParameter("@parentFqdn", SqliteType.Text)
			);
		}


		private SqliteCommand UpsertExClass(Defined<SqliteCommand> cmdDef, object? vIdSession, object? vFqdn, object? vParentFqdn) {
			return cmdDef(new object?[] { vIdSession, vFqdn, vParentFqdn });
		}


		private Defined<SqliteSelectCommand> DefineInsertExceptionSelectCommand() {
			return DefineSelectCommand(
				InsertExceptionSql,

				new SqliteParameter("@idSession", SqliteType.Integer),
				new SqliteParameter("@classFqdn", SqliteType.Text),
				new SqliteParameter("@idInner", SqliteType.Integer),
				new SqliteParameter("@message", SqliteType.Text),
				new SqliteParameter("@stackTrace", SqliteType.Text),
				new SqliteParameter("@source", SqliteType.Text),
				new SqliteParameter("@hresult", SqliteType.Integer),
				new SqliteParameter("@asString", SqliteType.Text)
			);
		}


		private SqliteSelectCommand InsertException(Defined<SqliteSelectCommand> cmdDef, object? vIdSession, object? vClassFqdn, object? vIdInner, object? vMessage, object? vStackTrace, object? vSource, object? vHresult, object? vAsString) {
			return cmdDef(new object?[] { vIdSession, vClassFqdn, vIdInner, vMessage, vStackTrace, vSource, vHresult, vAsString });
		}


		private Defined<SqliteCommand> DefineSetExDataCommand() {
			return DefineCommand(
				SetExDataSql,

				new SqliteParameter("@idEx", SqliteType.Integer),
				new SqliteParameter("@key", SqliteType.Text),
				new SqliteParameter("@data", SqliteType.Blob),
				new SqliteParameter("@dataKind", SqliteType.Integer)
			);
		}


		private SqliteCommand SetExData(Defined<SqliteCommand> cmdDef, object? vIdEx, object? vKey, object? vData, object? vDataKind) {
			return cmdDef(new object?[] { vIdEx, vKey, vData, vDataKind });
		}
		#endregion
}
