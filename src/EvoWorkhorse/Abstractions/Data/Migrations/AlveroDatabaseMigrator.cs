using Microsoft.Extensions.Logging;


using PelteVia.Data.Firebird;
using PelteVia.Data.Firebird.Migration;
using PelteVia.Data.Firebird.Security;

namespace EvoWorkhorse.Abstractions.Data.Migrations;

public class AlveroDatabaseMigrator : FbMigrationManager
{
	const string TableName = "ALVERO$MIGRATIONS";

	/// <summary>
	/// Protected, so outside the assembly a suffixed migrator can only be built by a subclass; "X"
	/// gives ALVERO$MIGRATIONS_X.
	/// </summary>
	protected AlveroDatabaseMigrator(string tableSuffix, ILogger? log = null) : base(tableSuffix is { Length: >0 } ? $"{TableName}_{tableSuffix}" : TableName, log)
	{
		PublicPrivileges = FbTablePrivileges.Auto;
	}

	internal AlveroDatabaseMigrator(ILogger? log = null) : this(string.Empty, log)
	{	}

	/// <summary>
	/// These overloads restrict accepted migrations to AlveroDatabaseMigration types.
	/// </summary>
	public bool TryAdd(AlveroDatabaseMigration migration) => base.TryAdd(migration);

	public bool TryAdd<TMigration>() where TMigration : AlveroDatabaseMigration, new() => base.TryAdd<TMigration>();

	public void Add(AlveroDatabaseMigration migration) => base.Add(migration);

	public void Add<TMigration>() where TMigration : AlveroDatabaseMigration, new() => base.Add<TMigration>();
}
