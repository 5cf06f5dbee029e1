using System.Data;
using System.Diagnostics;

namespace PelteVia.Data.Migration;

/// <summary>
/// Rappresenta l'eccezione di un comando di sql di migrazione.
/// </summary>
public class DbMigrationCommandException : DataException {

	/// <summary>
	/// Set only by the migration base class when the failing command was created through a context
	/// that recorded its creation point; otherwise it stays null and the ordinary stack trace is
	/// reported.
	/// </summary>
	internal StackTrace? CommandStackTrace {
		get; init;
	}

	/// <summary>
	/// Ottiene il comando che cui esecuzione ha causato l'eccezione.
	/// </summary>
	/// <value> La <see cref="IDbCommand"/> che ha causato l'eccezione. </value>
	public IDbCommand? Command { get; }

	/// <inheritdoc cref="DbMigrationCommandException(IDbCommand, Exception)"/>
	public DbMigrationCommandException(IDbCommand command, Exception commandException)
		: base($"Errore durante il comando di migrazione:\n```\n{command.CommandText}\n```",
			   	commandException) {
		this.Command = command;
		// Source normally names the throwing assembly; here it carries the SQL text, so logs show
		// the failing command even without the inner exception.
		this.Source = command.CommandText;
	}

	/// <inheritdoc/>
	public override string StackTrace => CommandStackTrace?.ToString() ?? base.StackTrace;
}
