/*
 * Keeps a per-database history of migrations in a Firebird table. The constructor builds every
 * statement once: table creation, an insert and a latest-row select. The try methods create the
 * table and grant public access. Insert records one migration result, with its timestamps as Unix
 * milliseconds. SelectLast reads back the row with the highest final version and converts it to a
 * DbMigrationResult on the scope's connection.
 */
using System.ComponentModel;

using PelteVia.Data.Migration;
using PelteVia.Data.Migration.Internals;
using PelteVia.Data.Firebird.Security;

using FirebirdSql.Data.FirebirdClient;

using FbParameterType = FirebirdSql.Data.FirebirdClient.FbDbType;

namespace PelteVia.Data.Firebird.Migration.Internals;

[EditorBrowsable(EditorBrowsableState.Never)]
internal sealed partial class FbMigrationScope : FbCommandScope, IDbMigrationScope
{
	public FbMigrationScope(in DbCommandScopeOptions options, FbIdentifier tableName)
		: base(in options)
	{
		// An FbException with exactly this error code satisfies the create command's predicate;
		// other codes do not.
		static bool SuppressNoMetadataUpdate(FbException ex) => ex.ErrorCode == 335544351;

		// These parameter types match the column types in the DDL below: INTEGER versions, BIGINT
		// millisecond timestamps and VARCHAR actor.
		const FbParameterType vType = FbParameterType.Integer;
		const FbParameterType tsType = FbParameterType.BigInt;
		const FbParameterType codeType = FbParameterType.Text;

		_tableName = tableName;

		// The constraints chain the rows. final_version is the key, a unique initial_version must
		// match an earlier row's final_version, and deleting that earlier row sets the link to
		// null. For example, the rows (null,1), (1,3) and (3,4) form one history, and a second row
		// starting at 3 would break the unique constraint.
		string createTableCmd =
			$"CREATE TABLE {tableName} (\r\n    " +
			$"initial_version INTEGER,\r\n    " +
			$"final_version INTEGER NOT NULL,\r\n    " +
			$"started_at BIGINT NOT NULL,\r\n    " +
			$"completed_at BIGINT NOT NULL,\r\n    " +
			$"actor VARCHAR(256),\r\n    " +
			$"CONSTRAINT {tableName}_PK PRIMARY KEY (final_version) USING DESC INDEX {tableName}_PX,\r\n    " +
			$"CONSTRAINT {tableName}_UN UNIQUE (initial_version),\r\n    " +
			$"CONSTRAINT {tableName}_FK FOREIGN KEY (initial_version) REFERENCES {tableName}(final_version) ON DELETE SET NULL ON UPDATE CASCADE\r\n);";

		CreateTableCommand = CreateCommand(SuppressNoMetadataUpdate, createTableCmd);

		// The builder's parameter placeholders are interpolated into the SQL. The resulting
		// delegate takes the values in this same order: initial, final, started, ended, actor.
		InsertCommand = DefineCommand(sqlBuilder =>
		{
			var versionFromParam = sqlBuilder.Param("@initialVersion", vType);
			var versionToParam = sqlBuilder.Param("@finalVersion", vType);
			var startedAtParam = sqlBuilder.Param("@startedAt", tsType);
			var endedAtParam = sqlBuilder.Param("@endedAt", tsType);
			var actorParam = sqlBuilder.Param("@actor", codeType);
			FormattableString insertCmd =
				$"INSERT INTO {tableName}\r\n    (initial_version, final_version, started_at, completed_at, actor)\r\nVALUES\r\n    ({versionFromParam}, {versionToParam}, {startedAtParam}, {endedAtParam}, {actorParam});";
			return insertCmd;
		});

		// The descending primary-key index matches this ORDER BY … DESC, so FIRST 1 returns the
		// highest final_version.
		SelectLatestCommand = CreateSelectCommand(
			$"SELECT FIRST 1 * FROM {tableName} ORDER BY final_version DESC");
	}

	/// <summary>
	/// Returns true only when TryExecuteNonQueryAsync produces a value. A null result gives false.
	/// </summary>
	public async Task<bool> TryCreateTableAsync(CancellationToken cancellationToken)
	{
		int? result = await CreateTableCommand.TryExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
		return result.HasValue;
	}

	public async Task<bool> TryGrantToPublicAsync(FbTablePrivileges publicPrivileges, CancellationToken cancellationToken)
	{
		FbSafeCommand? command = TryCreateGrantCommand(publicPrivileges);
		if (command is null)
			return false;

		int? result = await command.TryExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
		return result.HasValue;
	}

	private FbSafeCommand? TryCreateGrantCommand(FbTablePrivileges publicPrivileges)
	{
		// Returns null without building a command when no privileges are requested, or when the
		// grant SQL's ToString yields no string.
		if (publicPrivileges == FbTablePrivileges.None ||
			new FbGrantSql(new[] { new FbTablePermission(publicPrivileges, _tableName) }).ToString() is not string grantCmd)
			return null;

		// The predicate accepts every FbException passed to it.
		return new FbSafeCommand(CreateCommand(grantCmd), _ => true);
	}

	public async Task InsertAsync(IDbMigrationResult result, DateTimeOffset startedAt, DateTimeOffset completedAt, CancellationToken cancellationToken)
	{
		// Both timestamps are stored as Unix milliseconds. For example, 1970-01-01T00:00:01Z is
		// stored as 1000.
		var command = InsertCommand(
			result.InitialVersion, result.FinalVersion,
			startedAt.ToUnixTimeMilliseconds(), completedAt.ToUnixTimeMilliseconds(), result.Actor);
		await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
	}

	public void Insert(IDbMigrationResult result, DateTimeOffset startedAt, DateTimeOffset completedAt)
	{
		var command = InsertCommand(
			result.InitialVersion, result.FinalVersion,
			startedAt.ToUnixTimeMilliseconds(), completedAt.ToUnixTimeMilliseconds(), result.Actor);
		_ = command.ExecuteNonQuery();
	}

	public Task<IDbMigrationResult> SelectLastAsync(CancellationToken cancellationToken) =>
		SelectLatestCommand.SingleAsync<IDbMigrationResult>(async (reader, token) =>
		{
			int? fromVersion = await reader.GetNullableFieldValueAsync<int?>("initial_version", cancellationToken).ConfigureAwait(false);
			int toVersion = await reader.GetFieldValueAsync<int>("final_version", cancellationToken).ConfigureAwait(false);
			long startedAtMs = await reader.GetFieldValueAsync<long>("started_at", cancellationToken).ConfigureAwait(false);
			long? completedAtMs = await reader.GetNullableFieldValueAsync<long?>("completed_at", cancellationToken).ConfigureAwait(false);
			string? actor = await reader.GetNullableFieldValueAsync<string?>("actor", cancellationToken).ConfigureAwait(false);

			// The stored milliseconds are converted back into the local clock's DateTime, so the
			// offset is not kept. A stored 1000 reads back as one second after the epoch,
			// expressed in local time.
			var startedAt = DateTimeOffset.FromUnixTimeMilliseconds(startedAtMs).LocalDateTime;
			DateTime? completedAt = completedAtMs.HasValue ? DateTimeOffset.FromUnixTimeMilliseconds(completedAtMs.Value).LocalDateTime : null;
			return new DbMigrationResult(Connection, fromVersion, toVersion, startedAt, completedAt, actor);
		}, cancellationToken);

	/// <summary>
	/// This is the synchronous twin of SelectLastAsync, with the same column reads and conversions.
	/// </summary>
	public IDbMigrationResult SelectLast() =>
		SelectLatestCommand.Single(reader =>
		{
			int? fromVersion = reader.GetNullableFieldValue<int?>("initial_version");
			int toVersion = reader.GetFieldValue<int>("final_version");
			long startedAtMs = reader.GetFieldValue<long>("started_at");
			long? completedAtMs = reader.GetNullableFieldValue<long?>("completed_at");
			string? actor = reader.GetNullableFieldValue<string?>("actor");

			var startedAt = DateTimeOffset.FromUnixTimeMilliseconds(startedAtMs).LocalDateTime;
			DateTime? completedAt = completedAtMs.HasValue ? DateTimeOffset.FromUnixTimeMilliseconds(completedAtMs.Value).LocalDateTime : null;
			return new DbMigrationResult(Connection, fromVersion, toVersion, startedAt, completedAt, actor);
		});
}
