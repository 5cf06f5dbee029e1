using System.Data;

namespace PelteVia.Data.Migration;

/// <summary>
/// Rappresenta l'errore che può avvenire durante una migrazione.
/// </summary>
public class DbMigrationException : DbMigrationManagerException {

	/// <summary>
	/// Ottiene la migrazione non riuscita, se disponibile.
	/// </summary>
	/// <value> La migrazione non riuscita oppure <see langword="null"/>. </value>
	public IDbMigrationResult? Migration { get; }

	/// <summary>
	/// Ottiene la connessione che ha causato l'eccezione.
	/// </summary>
	/// <value> La connessione <see cref="IDbConnection"/> che ha causato l'eccezione. </value>
	public IDbConnection? Connection { get; init; }

	/// <inheritdoc cref="DbMigrationManagerException(IDbMigrationManager, string, Exception?)"/>
	public DbMigrationException(IDbMigrationManager source, IDbMigrationResult migration,
								string message, Exception? innerException = null)
		: base(source, message, innerException) {
		// The connection is copied from the migration result so both constructors expose
		// Connection the same way.
		this.Migration = migration;
		this.Connection = migration.Connection;
	}

	/// <inheritdoc cref="DbMigrationManagerException(IDbMigrationManager, string, Exception?)"/>
	public DbMigrationException(IDbMigrationManager source, IDbConnection connection,
								string message, Exception? innerException = null)
		: base(source, message, innerException) {
		// No migration is known at this point, typically when the failure happens before any step
		// is identified; callers must handle a null Migration.
		this.Migration = null;
		this.Connection = connection;
	}

	/// <summary>
	/// Used when a specific step fails; the message embeds the migration's own string form, so the
	/// step shows in logs.
	/// </summary>
	internal static DbMigrationException Failure(IDbMigrationManager source, IDbMigrationResult migration, string connectionName, Exception innerException)
		=> new(source, migration, $"Migrazione {migration} non riuscita per {connectionName}.", innerException);

	/// <summary>
	/// Used when the failure cannot be tied to a single step, such as reading the current schema
	/// version.
	/// </summary>
	internal static DbMigrationException Failure(IDbMigrationManager source, IDbConnection connection, string connectionName, Exception innerException)
		=> new(source, connection, $"Migrazione non riuscita per {connectionName}.", innerException);

	/// <summary>
	/// Raised when the stored schema version is past the highest version this application can
	/// reach; no downgrade is attempted.
	/// </summary>
	internal static DbMigrationException RemoteTooRecent(IDbMigrationManager source, string connectionName, IDbMigrationResult currentSchema, int targetVersion) {
		var message = $"""
		  Il database è stato migrato da parte di una versione più recente dell'applicazione.
		
		  Connessione: {connectionName},
		  Versione database: {currentSchema},
		  Versione applicazione: {targetVersion} 
		  """;

		// No inner exception: this is a version check, not a wrapped database error.
		return new(source, currentSchema, message);
	}
}
