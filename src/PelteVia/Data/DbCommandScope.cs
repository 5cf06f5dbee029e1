/*
 * Wraps a connection and an optional transaction so that the commands built on them are tracked
 * and released together. Create methods register each command for disposal. Define methods create
 * the command once and return a delegate that rebinds its parameter values by position. Disposal
 * runs in this order: commit if asked, then tracked commands, then the owned transaction, then the
 * owned connection, with all errors gathered into one AggregateException.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using PelteVia.Data.Internals;
using PelteVia.Linq;
using PelteVia.Threading;

namespace PelteVia.Data;

public abstract partial class DbCommandScope
{
	private protected const string XDK2001 = "Preferire DefineCommand a CreateCommand";

	private protected const string XDK2001Select = "Preferire DefineSelectCommand) a CreateSelectCommand";

	/// <summary>
	/// Holds every command made by CreateCommand, disposed before the transaction and connection it
	/// depends on.
	/// </summary>
	private protected readonly AsyncDisposables _disposables = new();

	protected bool ParallelDispose { get; set; } = true;
	private protected DbCommandScope() { } // nop to avoid ILDASM visiilty problems

	/// <summary>
	/// When false, disposal leaves the object to its caller; without OwnsTransaction the
	/// transaction is neither committed nor disposed.
	/// </summary>
	public bool OwnsConnection { get; set; }
	public bool OwnsTransaction { get; set; }

	/// <summary>
	/// Tracks <paramref name="disposable"/> so that it is disposed with the scope.
	/// </summary>
	protected T RegisterForDispose<T>(T disposable) where T : IAsyncDisposable => _disposables.Add(disposable);
}

public abstract class DbCommandScope
<TConnection, TTransaction, TCommand, TParameter, TReader> : DbCommandScope, IDbCommandScope, IDisposable, ILibAsyncDisposable
	where TConnection : DbConnection
	where TTransaction : DbTransaction
	where TCommand : DbCommand
	where TParameter : DbParameter
	where TReader : DbDataReader
{
	private TConnection? _dbConnection;
	private TTransaction? _dbTransaction;

	/// <summary>
	/// Connection is set first: Transaction is still null, so its check is skipped, and the
	/// transaction setter then rejects a transaction bound to another connection. The casts throw
	/// InvalidCastException on a different provider type.
	/// </summary>
	public DbCommandScope(in DbCommandScopeOptions options)
	{
		Connection = (TConnection)options.Connection;
		Transaction = (TTransaction)options.Transaction;

		OwnsTransaction = options.OwnsTransaction;
		OwnsConnection = options.OwnsConnection;
	}

	public TConnection Connection
	{
		// Throws once disposal has taken the connection out, so no command can be created
		// afterwards.
		get => _dbConnection ?? throw new ObjectDisposedException(GetType().Name);
		init
		{
			if (Transaction?.Connection is { } tConn && value != tConn)
				throw new ArgumentException("Non è possibile assegnare una connessione diversa da quella specificata nella transazione.");

			_dbConnection = value;
		}
	}
	public TTransaction Transaction
	{
		// Null when the options held no transaction, or after disposal of an owned one.
		get => _dbTransaction!;
		init
		{
			if (value?.Connection is { } tConn && tConn != Connection)
				throw new ArgumentException("Non è possibile assegnare una transazione generata da una connessione diversa da quella impostata.");
			_dbTransaction = value;
		}
	}

	#region generation methods

	protected Defined<TCommand> DefineCommand(string sql, params TParameter[] parameters)
	{
		var cmd = CreateCommand(sql, parameters);
		return new Defined<TCommand>(values =>
		{
			if (values.Length != parameters.Length)
				throw EDefinedParametersMismatch<TCommand>(parameters, values);

			for (var i = 0; i < values.Length; i++)
				parameters[i].Value = values[i] ?? DBNull.Value;

			return cmd;
		}).SetInnerObject(cmd);
	}

	/// <summary>
	/// The select and count commands share these parameter objects, so one write updates both.
	/// </summary>
	protected Defined<DbSelectCommand<TCommand, TReader>> DefineSelectCommand(string sql, params TParameter[] parameters)
	{
		var selCmd = CreateSelectCommand(sql, parameters);
		return new Defined<DbSelectCommand<TCommand, TReader>>(values =>
		{
			if (values.Length != parameters.Length)
				throw EDefinedParametersMismatch<DbSelectCommand<TCommand, TReader>>(parameters, values);

			for (var i = 0; i < values.Length; i++)
				parameters[i].Value = values[i] ?? DBNull.Value;

			return selCmd;
		}).SetInnerObject(selCmd);
	}

	/// <summary>
	/// Values passed to the delegate must follow the order in which the context first collected the
	/// parameters.
	/// </summary>
	protected Defined<TCommand> DefineCommand(DbCommandDefinitionSqlBuilder<TParameter> sqlBuilder) =>
		DefineCommand(sqlBuilder.Invoke(out var parameters), parameters);

	protected Defined<DbSelectCommand<TCommand, TReader>> DefineSelectCommand(DbCommandDefinitionSqlBuilder<TParameter> sqlBuilder) =>
		DefineSelectCommand(sqlBuilder.Invoke(out var parameters), parameters);

	[Obsolete(XDK2001, DiagnosticId = "XDK2001")]
	protected virtual TCommand CreateCommand(string sql, IEnumerable<TParameter>? parameters)
	{
		var cmd = (TCommand)Connection.CreateCommand();
		this.RegisterForDispose(cmd);

		cmd.Transaction = Transaction;
		cmd.CommandText = sql;

		foreach (var param in parameters!) cmd.Parameters.Add(param);

		return cmd;
	}

	/// <summary>
	/// The cast selects the virtual overload instead of recursing into this one.
	/// </summary>
	[Obsolete(XDK2001, DiagnosticId = "XDK2001")]
	protected TCommand CreateCommand(string sql, params TParameter[] parameters) =>
		CreateCommand(sql, parameters as IEnumerable<TParameter>);

	[Obsolete(XDK2001Select, DiagnosticId = "XDK2001")]
	protected virtual DbSelectCommand<TCommand, TReader> CreateSelectCommand(string sql, IEnumerable<TParameter>? parameters) =>
		CreateSelectCommandInternal(sql, parameters.AsCollection());

	[Obsolete(XDK2001, DiagnosticId = "XDK2001")]
	protected DbSelectCommand<TCommand, TReader> CreateSelectCommand(string sql, params TParameter[] parameters) =>
		CreateSelectCommand(sql, parameters as IEnumerable<TParameter>);

	/// <summary>
	/// Builds two registered commands over the same parameters: the query and a count query from
	/// DbHelpers.DefaultSqlCount.
	/// </summary>
	private protected virtual DbSelectCommand<TCommand, TReader> CreateSelectCommandInternal(string sql, IReadOnlyCollection<TParameter>? parameters)
	{
		var selCmd = CreateCommand(sql, parameters);
		var selCmdLen = CreateCommand(DbHelpers.DefaultSqlCount(sql), parameters);
		return new(selCmd, selCmdLen);
	}
	#endregion

	/// <summary>
	/// Taking the connection out first makes any later call return at once. Each step still runs if
	/// an earlier one threw.
	/// </summary>
	public void Dispose(bool commitTransaction = false)
	{
		if (Variable.Exchange(ref _dbConnection, null!) is not { } conn)
			return;
		List<Exception>? exceptions = null;

		// Cattura la transazione per usarne la dispose alla fine, allo stesso tempo valida se operare o meno la commit e/o rollback
		var transact = OwnsTransaction ? Variable.Exchange(ref _dbTransaction, null!) : default;

		// commit, se specificato nella call. In caso di errore, il flow di execuzione è interrotto e la relativa exception è seguita al catching.
		if (commitTransaction && transact is not null)
		{
			try
			{
				transact.Commit();
			}
			catch (Exception ex)
			{
				Add(ex);
			}
		}

		// Goes through IDisposable instead of awaiting async disposal.
		try
		{
			// non-leaky
			_disposables.Select(asyncDisposable => asyncDisposable as IDisposable).DisposeAll();
		}
		catch (Exception ex) { Add(ex); }

		if (transact is not null)
		{
			try { transact.Dispose(); }
			catch (Exception ex) { Add(ex); }
		}

		if (OwnsConnection)
		{
			try { conn.Dispose(); }
			catch (Exception ex) { Add(ex); }
		}

		// Flatten merges nested aggregates into one list of inner errors.
		if (exceptions is not null)
			throw new AggregateException(exceptions).Flatten();

		// The list is allocated only on the first failure.
		void Add(Exception ex)
		{
			exceptions ??= new List<Exception>(capacity: 5);
			exceptions.Add(ex);
		}
	}

	/// <summary>
	/// Same order and error handling as Dispose, awaited; the token reaches only CommitAsync, and
	/// ParallelDispose decides how tracked objects are disposed.
	/// </summary>
	public async LibValueTask DisposeAsync(bool commitTransaction, CancellationToken cancellationToken = default)
	{
		if (Variable.Exchange(ref _dbConnection, null!) is not { } conn)
			return;
		List<Exception>? exceptions = null;

		// Cattura la transazione per usarne la dispose alla fine, allo stesso tempo valida se operare o meno la commit e/o rollback
		var transact = OwnsTransaction ? Variable.Exchange(ref _dbTransaction, null!) : default;

		// commit, se specificato nella call. In caso di errore, il flow di execuzione è interrotto e la relativa exception è seguita al catching.
		if (commitTransaction && transact is not null)
		{
			try
			{
				await transact.CommitAsync(cancellationToken).ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				Add(ex);
			}
		}

		try
		{
			// non-leaky
			await _disposables.DisposeAsync(ParallelDispose).ConfigureAwait(continueOnCapturedContext: false);
		}
		catch (Exception ex) { Add(ex); }

		if (transact is not null)
		{
			try { await transact.DisposeAsync().ConfigureAwait(false); }
			catch (Exception ex) { Add(ex); }
		}

		if (OwnsConnection)
		{
			try { await conn.DisposeAsync().ConfigureAwait(false); }
			catch (Exception ex) { Add(ex); }
		}

		if (exceptions is not null)
			throw new AggregateException(exceptions).Flatten();

		void Add(Exception ex)
		{
			exceptions ??= new List<Exception>(capacity: 5);
			exceptions.Add(ex);
		}
	}
	#region explicit implementation

	IDbConnection IDbCommandScope.Connection => Connection;
	IDbTransaction IDbCommandScope.Transaction => Transaction;
	/// <summary>
	/// Both parameterless paths pass false, so using-disposal never commits.
	/// </summary>
	void IDisposable.Dispose() => Dispose();
	public LibValueTask DisposeAsync() => DisposeAsync(default);
	#endregion

	/// <summary>
	/// Returns rather than throws, so the throw stays at the caller; the message lists the expected
	/// names and the count received.
	/// </summary>
	[System.Diagnostics.StackTraceHidden]
	private protected static ArgumentException EDefinedParametersMismatch<T>(TParameter[] parameters, object?[] values)
	{
		var paramNames = string.Join(", ", parameters.Select(p => p.ParameterName));
		var errText = $"Tentativo di configurazione di {typeof(T).Name}({paramNames}) con un numero errato di parametri ({values.Length}.";
		return new ArgumentException(errText);
	}
}

/// <summary>
/// Narrows select commands to a TSelectCommand that subclasses create through the abstract factory.
/// </summary>
public abstract class DbCommandScope
<TConnection, TTransaction, TCommand, TParameter, TReader, TSelectCommand> : DbCommandScope<TConnection, TTransaction, TCommand, TParameter, TReader>
	where TConnection : DbConnection
	where TTransaction : DbTransaction
	where TCommand : DbCommand
	where TParameter : DbParameter
	where TReader : DbDataReader
	where TSelectCommand : DbSelectCommand<TCommand, TReader>
{
	protected DbCommandScope(in DbCommandScopeOptions options) : base(options) { }
	#region generation methods

	new protected Defined<TSelectCommand> DefineSelectCommand(string sql, params TParameter[] parameters)
	{
		var selCmd = CreateSelectCommand(sql, parameters);
		return new Defined<TSelectCommand>(values =>
		{
			if (values.Length != parameters.Length)
				throw EDefinedParametersMismatch<TSelectCommand>(parameters, values);

			for (var i = 0; i < values.Length; i++)
				parameters[i].Value = values[i] ?? DBNull.Value;

			return selCmd;
		}).SetInnerObject(selCmd);
	}

	new protected Defined<TSelectCommand> DefineSelectCommand(DbCommandDefinitionSqlBuilder<TParameter> sqlBuilder) =>
		DefineSelectCommand(sqlBuilder.Invoke(out var parameters), parameters);

	[Obsolete(XDK2001Select, DiagnosticId = "XDK2001")]
	abstract protected TSelectCommand CreateSelectCommand(string sql, IEnumerable<TParameter>? parameters);

	[Obsolete(XDK2001Select, DiagnosticId = "XDK2001")]
	new protected TSelectCommand CreateSelectCommand(string sql, params TParameter[] parameters) =>
		CreateSelectCommand(sql, parameters as IEnumerable<TParameter>);

	new protected TCommand CreateCommand(string sql) => CreateCommand(sql, Array.Empty<TParameter>());
	protected TSelectCommand CreateSelectCommand(string sql) => CreateSelectCommand(sql, Array.Empty<TParameter>());

	/// <summary>
	/// Routes base select creation into the subclass factory; the constraint makes the cast always
	/// valid.
	/// </summary>
	override private protected DbSelectCommand<TCommand, TReader> CreateSelectCommandInternal(string sql, IReadOnlyCollection<TParameter>? parameters) =>
		(DbSelectCommand<TCommand, TReader>)CreateSelectCommand(sql, parameters);
	#endregion
}
