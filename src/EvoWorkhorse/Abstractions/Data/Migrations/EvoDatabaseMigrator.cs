using Microsoft.Extensions.Logging;


using PelteVia.Data.Firebird;
using PelteVia.Data.Firebird.Migration;
using PelteVia.Data.Firebird.Security;

namespace EvoWorkhorse.Abstractions.Data.Migrations;

public class EvoDatabaseMigrator : FbMigrationManager
{
	/// <summary>
	/// The same base name is used by AlveroDatabaseMigrator, so two migrators with the same suffix
	/// share one history table.
	/// </summary>
	const string TableName = "ALVERO$MIGRATIONS";

	public bool LatestOnly { get; init; }

	/// <summary>
	/// An empty suffix keeps the bare table name; "X" gives ALVERO$MIGRATIONS_X.
	/// </summary>
	public EvoDatabaseMigrator(string tableSuffix, ILogger? log = null) : base(tableSuffix is { Length: >0 } ? $"{TableName}_{tableSuffix}" : TableName, log)
	{
		PublicPrivileges = FbTablePrivileges.Auto;
	}

	internal EvoDatabaseMigrator(ILogger? log = null) : this(string.Empty, log)
	{	}

	/// <summary>
	/// These overloads restrict accepted migrations to EvoDatabaseMigration types.
	/// </summary>
	public bool TryAdd(EvoDatabaseMigration migration) => base.TryAdd(migration);

	public bool TryAdd<TMigration>() where TMigration : EvoDatabaseMigration, new() => base.TryAdd<TMigration>();

	public void Add(EvoDatabaseMigration migration) => base.Add(migration);

	public void Add<TMigration>() where TMigration : EvoDatabaseMigration, new() => base.Add<TMigration>();
}
