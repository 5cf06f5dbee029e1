/*
 * Opens a connection from the pool and wraps it in a command scope, optionally beginning a
 * transaction on that same connection; the overloads differ only in how the transaction is begun.
 */
using System.Data;
using System.Data.Common;


using EvoWorkhorse.Abstractions.Data.Abstractions;


using PelteVia.Data;
using PelteVia.Data.Firebird;
using PelteVia.Threading;


using FirebirdSql.Data.FirebirdClient;

namespace EvoWorkhorse.Abstractions.Data;

public static class DatabasePoolExtensions
{
	public static async LibValueTask<DbCommandScopeOptions> BeginScopeAsync(this IDatabasePool builder,
		Func<FbConnection, ValueTask<FbTransaction>>? transactionInitiator = null,
		bool? connectionOwnership = null, CancellationToken cancellationToken = default)
	{
		var connection = await builder.OpenAsync(cancellationToken).ConfigureAwait(false);
		// The wrapper adapts the FbTransaction initiator to the DbTransaction form the scope call
		// expects, capturing the just-opened connection so the transaction starts on it; a null
		// initiator passes null through.
		Func<ValueTask<DbTransaction>>? transactionInitiatorWrapper = transactionInitiator is not null
			? async () => await transactionInitiator(connection).ConfigureAwait(false)
			: null;

		return await connection.BeginScopeAsync(connectionOwnership, transactionInitiatorWrapper, cancellationToken);
	}

	/// <summary>
	/// One token covers both opening the connection and beginning the transaction.
	/// </summary>
	public static LibValueTask<DbCommandScopeOptions> BeginScopeAsync(this IDatabasePool builder, IsolationLevel isolationLevel, string? transactionName = null,
		bool? connectionOwnership = null, CancellationToken cancellationToken = default)
		=> builder.BeginScopeAsync(connection => new ValueTask<FbTransaction>(connection.BeginTransactionAsync(isolationLevel, transactionName, cancellationToken)), connectionOwnership, cancellationToken);

	public static LibValueTask<DbCommandScopeOptions> BeginScopeAsync(this IDatabasePool builder, FbTransactionOptions transactionOptions, string? transactionName = null,
		bool? connectionOwnership = null, CancellationToken cancellationToken = default)
		=> builder.BeginScopeAsync(connection => new ValueTask<FbTransaction>(connection.BeginTransactionAsync(transactionOptions, transactionName, cancellationToken)), connectionOwnership, cancellationToken);

	/// <summary>
	/// Opens a connection and disposes it at once, so nothing stays held; a failure while opening
	/// propagates and nothing is disposed.
	/// </summary>
	public static async ValueTask EnsureMigratedAsync(this IDatabasePool dbPool, CancellationToken cancellationToken = default)
		=> await (await dbPool.OpenAsync(cancellationToken).ConfigureAwait(false)).ConfigureAwait(false).DisposeAsync();
}
