using System;
using System.Data.Common;
using PelteVia.Threading;

namespace PelteVia.Data;

/// <summary>
/// Options to create a connetion scope for <see cref="DbCommandScope{TConnection, TTransaction, TCommand, TParameter, TReader}"/>.
/// </summary>
public readonly record struct DbCommandScopeOptions : IDisposable, ILibAsyncDisposable
{
	/// <summary>
	/// Gets or initializes the connection.
	/// </summary>
	public DbConnection Connection { get; init; }
	/// <summary>
	/// Gets or initializes the transaction.
	/// </summary>
	public DbTransaction Transaction { get; init; }

	/// <summary>
	/// Gets or initializes a boolean value indicating whether the scope owns the connection.
	/// </summary>
	public bool OwnsConnection { get; init; }

	/// <summary>
	/// Gets or initializes a boolean value indicating whether the scope owns the transaction.
	/// </summary>
	public bool OwnsTransaction { get; init; }

	/// <summary>
	/// Disposes only what the options claim to own. A transaction failure is kept so the connection
	/// is still disposed.
	/// </summary>
	public void Dispose()
	{
		Exception? exception = null;

		if (OwnsTransaction)
		{
			try { Transaction?.Dispose(); }
			catch (Exception ex) { exception = ex; }
		}

		if (OwnsConnection)
		{
			try { Connection.Dispose(); }
			catch (Exception connectEx) {
				// A failure on the connection alone is rethrown as is. Two failures are combined
				// into one AggregateException, transaction first.
				if (exception is null) throw;
				throw new AggregateException(exception, connectEx);
			}
		}
	}

	/// <summary>
	/// Unlike Dispose, a transaction failure with no owned connection is swallowed here and never
	/// rethrown.
	/// </summary>
	public async LibValueTask DisposeAsync()
	{
		Exception? transactEx = null;
		if (OwnsTransaction && Transaction is not null)
		{
			try { await Transaction.DisposeAsync().ConfigureAwait(continueOnCapturedContext: false); }
			catch (Exception ex) { transactEx = ex; }
		}

		if (OwnsConnection)
		{
			try { await Connection.DisposeAsync().ConfigureAwait(continueOnCapturedContext: false); }
			catch (Exception connectEx) {
				if (transactEx is null) throw;
				throw new AggregateException(transactEx, connectEx);
			}
		}
	}
}
