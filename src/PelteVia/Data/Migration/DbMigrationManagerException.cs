/*
 * Defines the data exception raised by a migration manager; it records the reporting manager in
 * Source, and internal factory methods build its messages for a gap in the migration path or a
 * duplicate step.
 */
using System.Data;
using System.Diagnostics.CodeAnalysis;
using PelteVia.Data.Migration.Internals;

namespace PelteVia.Data.Migration;

/// <summary>
/// Rappresenta un errore nell'esecuzione delle migrazioni.
/// </summary>
public class DbMigrationManagerException : DataException {

	/// <summary>
	/// Ottiene il manager che ha generato l'eccezione.
	/// </summary>
	public IDbMigrationManager Source { get; protected init; }

	public DbMigrationManagerException(IDbMigrationManager source, string message, Exception? innerException = null)
		: base(message, innerException) {
		Source = source;
	}

	internal static DbMigrationManagerException MissingMigrationPath(IDbMigrationManager source, int? initial, IEnumerable<IDbMigrationDefinition> steps, int target) {
		var path = steps.ToPathString();
		// When the steps give no path text, the initial version is shown instead, or "<Null>" if
		// there is none: no steps, initial 3 and target 5 give "(3 -> <?> -> 5)".
		var steps_ = string.IsNullOrEmpty(path) ? initial?.ToString() ?? "<Null>" : path;

		return new(source, $"Percorso di migrazione non specificato ({steps_} -> <?> -> {target})");
	}

	/// <summary>
	/// A migration with no initial version is shown as starting from "&lt;Null&gt;".
	/// </summary>
	internal static DbMigrationManagerException ConflictAdding(IDbMigrationManager source, IDbMigrationDefinition migration) =>
		new(source, $"Esiste già una migrazione da {migration.InitialVersion?.ToString() ?? "<Null>"} a {migration.FinalVersion}.");
}
