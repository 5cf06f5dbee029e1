/*
 * Holds the migration scope's table name and its create, insert and select commands, plus
 * synchronous attempts to create the table and grant public privileges. Each attempt reports
 * success when TryExecuteNonQuery yields a value. A grant for which no command is created gives
 * false.
 */
using FirebirdSql.Data.FirebirdClient;
using PelteVia.Data.Firebird.Security;

namespace PelteVia.Data.Firebird.Migration.Internals;

internal sealed partial class FbMigrationScope
{
	private readonly FbIdentifier _tableName;

	private FbSafeCommand CreateTableCommand { get; }
	private Defined<FbCommand> InsertCommand { get; }
	private FbSelectCommand SelectLatestCommand { get; }

	/// <inheritdoc/>
	public string? TaskId { get; set; }

	/// <inheritdoc cref="TryCreateTableAsync"/>
	public bool TryCreateTable() => CreateTableCommand.TryExecuteNonQuery().HasValue;

	/// <inheritdoc cref="TryGrantToPublicAsync"/>
	public bool TryGrantToPublic(FbTablePrivileges publicPrivileges)
		=> TryCreateGrantCommand(publicPrivileges)?.TryExecuteNonQuery().HasValue ?? false;
}
