using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using PelteVia.Data.Migration;
using PelteVia.Linq;
using PelteVia.Threading;

namespace PelteVia.Data.Migration;

/// <summary>
/// Rappresenta un'operazione di migrazione.
/// </summary>
/// <typeparam name="TContext"> Il tipo di contesto da usare. </typeparam>
/// <typeparam name="TTransaction"> Il tipo di transazone usata. </typeparam>
/// <typeparam name="TCommand"> Il tipo di comando da usare. </typeparam>
/// <typeparam name="TParameter"> Il tipo di parametro da usare. </typeparam>
/// <typeparam name="TReader"> Il tipo di reader da usare. </typeparam>
public abstract class BaseDbMigration<TContext, TTransaction, TCommand, TParameter, TReader> : IDbMigration, IDbMigrationDefinition where TContext : IDbMigrationContext
																															where TTransaction : DbTransaction
																															where TCommand : DbCommand
																															where TParameter : DbParameter
																															where TReader : DbDataReader {
	/// <summary>
	/// Builds the typed context per apply call, so each run gets a fresh context bound to the
	/// caller's transaction.
	/// </summary>
	private readonly Func<TTransaction, TContext> _contextFactory;

	/// <inheritdoc/>
	public abstract int? InitialVersion { get; }

	/// <inheritdoc/>
	public abstract int FinalVersion { get; }

	/// <summary>
	/// Crea una nuova istanza della classe <see cref="BaseDbMigration{TContext, TTransaction, TCommand, TParameter, TReader}"/>.
	/// </summary>
	/// <param name="contextFactory"> La factory che crea il contesto a partire dalla transazione. </param>
		/// <exception cref="ArgumentNullException"> Se specificati parametri nulli. </exception>
	protected BaseDbMigration(Func<TTransaction, TContext> contextFactory) {
		_contextFactory = contextFactory.GetNotNull(nameof(contextFactory));
	}

	#region MIGRATION ABSTRACT

	/// <summary>
	/// Commands are enumerated lazily and executed one by one; a later command can rely on the
	/// effects of earlier ones within the same transaction.
	/// </summary>
	protected abstract IEnumerable<TCommand> GetMigrationCommands(TContext context);

	#endregion

	#region MIGRATION APPLY

	/// <summary>
	/// Ottiene il nome descrittivo dell'autore della migrazione.
	/// </summary>
	public virtual string? Actor => null;

	/// <summary>
	/// Applica questa migrazione.
	/// </summary>
	/// <param name="context"> Il contesto della migrazione. </param>
	protected virtual void Apply(TContext context) {

		// Execution stops at the first failing command; the transaction owner decides whether to
		// roll back.
		foreach (var command in GetMigrationCommands(context)) {
			try {
				command.ExecuteNonQuery();
			}
			catch (DbMigrationCommandException) {
				// Already wrapped, by a command that itself runs commands; rethrowing avoids
				// wrapping it twice.
				throw;
			}
			catch (Exception e) {
				// The creation point is found only when the context derives from
				// BaseDbMigrationContext and the command was registered; otherwise it stays null.
				var stackTrace = (context as BaseDbMigrationContext)?.TryGetStackTrace(command);
				throw new DbMigrationCommandException(command, e) {
					CommandStackTrace = stackTrace
				};
			}
		}
	}

	/// <summary>
	/// Asynchronously applies this data migration.
	/// </summary>
	/// <param name="context"> The connection to the DB. </param>
	/// <param name="cancellationToken"> A global cancellation token for migration. </param>
	/// <returns> A task that represents the asynchronous migration operation. </returns>
	protected virtual async Task ApplyAsync(TContext context, CancellationToken cancellationToken) {

		foreach (var command in GetMigrationCommands(context)) {
			try {
				await command.ExecuteNonQueryAsync(cancellationToken)
							 .ConfigureAwait(false);
			}
			catch (DbMigrationCommandException) {
				throw;
			}
			catch (Exception e) {
				var stackTrace = (context as BaseDbMigrationContext)?.TryGetStackTrace(command);
				throw new DbMigrationCommandException(command, e) {
					CommandStackTrace = stackTrace
				};
			}
		}
	}

	/// <inheritdoc/>
	void IDbMigration.Apply(DbTransaction migrationTransaction) {
		// The cast requires that the manager passes a transaction of the provider type this
		// migration was built for, or an InvalidCastException follows.
		using var context = _contextFactory((TTransaction)migrationTransaction);

		Apply(context);
	}

	/// <inheritdoc/>
	async Task IDbMigration.ApplyAsync(DbTransaction migrationTransaction, CancellationToken cancellationToken) {
		// The exception is held so the context is always disposed asynchronously before it is
		// rethrown; an await cannot be used inside a finally block here.
		Exception? exception = null;

		{
			var context = _contextFactory((TTransaction)migrationTransaction);
			try {
				await ApplyAsync(context, cancellationToken)
							.ConfigureAwait(false);
			}
			catch (Exception e) {
				exception = e;
			}

			if (context is not null)
				await context.DisposeAsync();
		}

		// Capture keeps the original stack trace of the failure instead of resetting it at this
		// rethrow.
		if (exception is not null)
			ExceptionDispatchInfo.Capture(exception)
								 .Throw();
	}
	#endregion

	#region CLASSES

	/// <summary>
	/// Rappresenta il contesto da usare per eseguire una migrazione.
	/// </summary>
	protected abstract class BaseDbMigrationContext : IDbMigrationContext {

		/// <summary>
		/// Weak keys let commands be collected while still mapped to the place they were created,
		/// without keeping them alive.
		/// </summary>
		private readonly ConditionalWeakTable<IDbCommand, StackTrace> _cmdStackTrace = new();

		private readonly IDbCommandScope _scope;

		#region CREATE COMMANDS

		protected abstract DbSelectCommand<TCommand, TReader> OnCreateSelectCommand(string sql, params TParameter[] parameters);

		/// <summary>
		/// Esegue la creazione di un comando SQL da questa connessione.
		/// </summary>
		/// <param name="sql"> L'interrogazione T-SQL da eseguire. </param>
		/// <param name="parameters"> I parametri dell'interrogazione. </param>
		/// <returns> Il comando creato. </returns>
		public abstract TCommand CreateCommand(string sql, params TParameter[] parameters);

		/// <summary>
		/// Esegue la creazione di un comando SQL da questa connessione.
		/// </summary>
		/// <param name="sql"> L'interrogazione T-SQL da eseguire. </param>
		/// <param name="parameters"> I parametri dell'interrogazione. </param>
		/// <returns> Il comando creato. </returns>
		public DbSelectCommand<TCommand, TReader> CreateSelectCommand(string sql, params TParameter[] parameters) => OnCreateSelectCommand(sql, parameters);

		/// <summary>
		/// Each parameter must be a TParameter; a parameter of another provider makes Cast throw.
		/// </summary>
		DbCommand IDbMigrationContext.CreateCommand(string sql, params DbParameter[] parameters) => CreateCommand(sql, parameters.Cast<TParameter>().ToArray());
		IDbSelectCommand IDbMigrationContext.CreateSelectCommand(string sql, params DbParameter[] parameters) => OnCreateSelectCommand(sql, parameters.Cast<TParameter>().AsArray());
		#endregion

		#region PASSTHROUGH DUAL TRANSACTION


		/// <inheritdoc/>
		public IDbConnection Connection => _scope.Connection;

		/// <summary>
		/// Ottiene la transazione similtanea gestita da questa connessione.
		/// </summary>
		/// <value> Un oggetto che rappresenta la transazione creata. </value>
		public TTransaction? Transaction => (TTransaction?)_scope.Transaction;

		/// <inheritdoc/>
		IDbTransaction? IDbCommandScope.Transaction => Transaction;

		/// <inheritdoc/>
		public bool OwnsConnection {
			// Ownership flags are forwarded so the scope decides whether disposing closes the
			// connection or ends the transaction.
			get => _scope.OwnsConnection;
			set => _scope.OwnsConnection = value;
		}

		/// <inheritdoc/>
		public bool OwnsTransaction {
			get => _scope.OwnsTransaction;
			set => _scope.OwnsTransaction = value;
		}

		/// <inheritdoc/>
		public void Dispose() => _scope.Dispose();

		/// <inheritdoc/>
		public LibValueTask DisposeAsync() => _scope.DisposeAsync();

		/// <inheritdoc/>
		public void Dispose(bool commitTransaction) => _scope.Dispose(commitTransaction);

		/// <inheritdoc/>
		public LibValueTask DisposeAsync(bool commitTransaction, CancellationToken cancellationToken = default)
			=> _scope.DisposeAsync(commitTransaction, cancellationToken);

		#endregion

		protected BaseDbMigrationContext(IDbCommandScope scope) {
			this._scope = scope;
		}

		/// <summary>
		/// Hidden from traces so the recorded trace starts in user code.
		/// </summary>
		[StackTraceHidden]
		protected TDbCommand RegisterStackTrace<TDbCommand>(TDbCommand command) {
			// Skipping 2 frames drops this method and the create wrapper that called it, so the
			// trace points to the migration code that asked for the command.
			var stackTrace = new StackTrace(2, true);

			// A safe command is registered under its inner command too, because the inner command
			// is the one that executes and is looked up on failure.
			if (command is IDbSafeCommand safeCommand)
				_cmdStackTrace.AddOrUpdate(safeCommand.UnsafeCommand, stackTrace);

			// Select commands are keyed by their inner command for the same reason; a plain
			// command is keyed by itself.
			if (command is IDbSelectCommand selectCmd)
				_cmdStackTrace.AddOrUpdate(selectCmd.Command, stackTrace);
			else if (command is IDbCommand cmd)
				_cmdStackTrace.AddOrUpdate(cmd, stackTrace);

			return command;
		}

		/// <summary>
		/// Returns null for commands created outside RegisterStackTrace.
		/// </summary>
		internal StackTrace? TryGetStackTrace(IDbCommand command) {
			if (!_cmdStackTrace.TryGetValue(command, out var stackTrace))
				return null;

			return stackTrace;
		}
	}
	#endregion
}
