/*
 * Opens a DbConnection and starts a transaction on it in one call, either returning the
 * transaction itself or packing connection, transaction and ownership flags into a
 * DbCommandScopeOptions. Every overload funnels into one of four cores (async or sync,
 * transaction-only or scope), each taking a delegate that starts the transaction. If that delegate
 * throws, the core undoes its work: the open-with-transaction cores close the connection, and the
 * scope cores dispose it when it is owned. A failure during that cleanup is thrown as an
 * AggregateException holding both errors; otherwise the original exception is rethrown.
 */
using PelteVia.Threading.Internals;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using PelteVia.Collections;
using PelteVia.Threading;

#pragma warning disable CA2007
// ReSharper disable MethodTooLong
namespace PelteVia.Data;

public static class DbConnectionExtensions
{
    /// <summary>
    /// The connection is opened outside the try, so a failed OpenAsync propagates with no close
    /// attempt; only a failure in initiator triggers cleanup, and on success the caller gets back
    /// an open connection plus the transaction.
    /// </summary>
    public static async Task<TDbTransaction> OpenWithTransactionAsync<TDbTransaction>(this DbConnection connection,
        Func<ValueTask<TDbTransaction>> initiator, CancellationToken cancellationToken = default)
        where TDbTransaction : DbTransaction
    {
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            return await initiator().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            try
            {
                await connection.CloseAsync().ConfigureAwait(false);
            }
            catch (Exception ctx)
            {
                // Both the initiator's error and the close error are kept, so neither is lost.
                throw new AggregateException(ex, ctx);
            }

            // Rethrows the initiator's exception with its original stack once the close succeeded.
            throw;
        }
    }

    /// <summary>
    /// The cast to TDbTransaction runs inside the initiator, so if the provider returns another
    /// transaction type the InvalidCastException still closes the connection.
    /// </summary>
    public static Task<TDbTransaction> OpenWithTransactionAsync<TDbTransaction>(this DbConnection connection,
        IsolationLevel isolationLevel, CancellationToken cancellationToken = default)
        where TDbTransaction : DbTransaction => connection.OpenWithTransactionAsync(async () =>
        (TDbTransaction)await connection.BeginTransactionAsync(isolationLevel, cancellationToken)
            .ConfigureAwait(false), cancellationToken);

    public static Task<TDbTransaction> OpenWithTransactionAsync<TDbTransaction>(this DbConnection connection,
        CancellationToken cancellationToken = default) where TDbTransaction : DbTransaction =>
        connection.OpenWithTransactionAsync<TDbTransaction>(IsolationLevel.Unspecified, cancellationToken);

    /// <summary>
    /// Synchronous twin of the async core, with the same open, run, close-on-failure order.
    /// </summary>
    public static TDbTransaction OpenWithTransaction<TDbTransaction>(this DbConnection connection,
        Func<TDbTransaction> initiator) where TDbTransaction : DbTransaction
    {
        connection.Open();

        try
        {
            return initiator();
        }
        catch (Exception ex)
        {
            try
            {
                connection.Close();
            }
            catch (Exception ctx)
            {
                throw new AggregateException(ex, ctx);
            }

            throw;
        }
    }

    public static TDbTransaction OpenWithTransaction<TDbTransaction>(this DbConnection connection,
        IsolationLevel isolationLevel) where TDbTransaction : DbTransaction => connection.OpenWithTransaction(() =>
        (TDbTransaction)connection.BeginTransaction(isolationLevel));

    public static TDbTransaction OpenWithTransaction<TDbTransaction>(this DbConnection connection)
        where TDbTransaction : DbTransaction =>
        connection.OpenWithTransaction<TDbTransaction>(IsolationLevel.Unspecified);

    /// <summary>
    /// OwnsConnection defaults to whether the connection was Closed on entry, so a connection this
    /// method opened is owned and one already open is not, unless connectionOwnership overrides it;
    /// OwnsTransaction is set to true even when the initiator returns null.
    /// </summary>
    public static async LibValueTask<DbCommandScopeOptions> BeginScopeAsync(this DbConnection connection,
        bool? connectionOwnership = null,
        Func<ValueTask<DbTransaction?>>? transactionInitiator = null,
        CancellationToken cancellationToken = default)
    {
        // Without an initiator a transaction is begun with no isolation level given; the
        // null-forgiving operator only adapts the non-nullable result to the DbTransaction?
        // delegate type.
        transactionInitiator ??= () => connection.BeginTransactionAsync(cancellationToken)!;

        // Only the Closed state triggers opening; a connection in any other state is used as it
        // is.
        var disposeConnection = connection.State == ConnectionState.Closed;
        if (disposeConnection)
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            var transaction = await transactionInitiator().ConfigureAwait(false);

            return new DbCommandScopeOptions
            {
                Connection = connection,
                Transaction = transaction,
                OwnsConnection = connectionOwnership ?? disposeConnection,
                OwnsTransaction = true
            };
        }
        catch (Exception ex)
        {
            // Cleanup follows the effective ownership: with connectionOwnership true even a
            // connection the caller had open is disposed, and with false a connection opened here
            // is left open.
            if (connectionOwnership ?? disposeConnection)
            {
                try
                {
                    await connection.DisposeAsync().ConfigureAwait(false);
                }
                catch (Exception ctx)
                {
                    throw new AggregateException(ex, ctx);
                }
            }

            throw;
        }
    }

    /// <summary>
    /// Ownership is fixed to false, so a connection this overload opens is not marked as owned; a
    /// null initiator still falls back to the default transaction in the core.
    /// </summary>
    public static LibValueTask<DbCommandScopeOptions> BeginScopeAsync(this DbConnection connection,
        Func<ValueTask<DbTransaction?>>? transactionInitiator,
        CancellationToken cancellationToken = default) =>
        connection.BeginScopeAsync(false, transactionInitiator, cancellationToken);

    public static LibValueTask<DbCommandScopeOptions> BeginScopeAsync(this DbConnection connection,
        bool connectionOwnership, CancellationToken cancellationToken) =>
        connection.BeginScopeAsync(
            connectionOwnership,
            () => connection.BeginTransactionAsync(cancellationToken),
            cancellationToken);

    /// <summary>
    /// Goes through the bool overload with ownership false, which begins a transaction with only
    /// the token.
    /// </summary>
    public static LibValueTask<DbCommandScopeOptions> BeginScopeAsync(this DbConnection connection,
        CancellationToken cancellationToken) =>
        connection.BeginScopeAsync(false, cancellationToken);

    public static LibValueTask<DbCommandScopeOptions> BeginScopeAsync(this DbConnection connection,
        IsolationLevel isolationLevel,
        bool connectionOwnership = false,
        CancellationToken cancellationToken = default)
    {
        return connection.BeginScopeAsync(
            connectionOwnership,
            () => connection.BeginTransactionAsync(isolationLevel, cancellationToken),
            cancellationToken);
    }

    public static LibValueTask<DbCommandScopeOptions> BeginScopeAsync(this DbConnection connection,
        IsolationLevel isolationLevel,
        CancellationToken cancellationToken) =>
        connection.BeginScopeAsync(isolationLevel, false, cancellationToken);

    public static LibValueTask<DbCommandScopeOptions> BeginScopeAsync(this DbConnection connection,
        DbConnectionScopeFlags flags, CancellationToken cancellationToken = default)
    {
        // Example: ConnectionOwnership | WithoutTransaction gives an owned scope whose Transaction
        // is null; with neither flag, the null initiator makes the core begin a default
        // transaction and ownership is explicitly false.
        var connectionOwnership = flags.HasFlag(DbConnectionScopeFlags.ConnectionOwnership);
        var withoutTransaction = flags.HasFlag(DbConnectionScopeFlags.WithoutTransaction);

        return connection.BeginScopeAsync(
            connectionOwnership,
            // Supaya compilernya bisa cache
            !withoutTransaction ? null : static () => ValueTask.FromResult<DbTransaction?>(null),
            cancellationToken);
    }

    /// <summary>
    /// Synchronous twin of the async scope core, with Dispose instead of DisposeAsync during
    /// cleanup and the same ownership rules.
    /// </summary>
    public static DbCommandScopeOptions BeginScope(this DbConnection connection, bool? connectionOwnership = null,
        Func<DbTransaction?>? transactionInitiator = null)
    {
        transactionInitiator ??= connection.BeginTransaction;

        var disposeConnection = connection.State == ConnectionState.Closed;
        if (disposeConnection)
            connection.Open();

        try
        {
            var transaction = transactionInitiator();

            return new DbCommandScopeOptions
            {
                Connection = connection,
                Transaction = transaction,
                OwnsConnection = connectionOwnership ?? disposeConnection,
                OwnsTransaction = true
            };
        }
        catch (Exception ex)
        {
            if (connectionOwnership ?? disposeConnection)
            {
                try
                {
                    connection.Dispose();
                }
                catch (Exception ctx)
                {
                    throw new AggregateException(ex, ctx);
                }
            }

            throw;
        }
    }

    public static DbCommandScopeOptions BeginScope(this DbConnection connection,
        Func<DbTransaction?>? transactionInitiator) =>
        connection.BeginScope(false, transactionInitiator);

    public static DbCommandScopeOptions BeginScope(this DbConnection connection,
        IsolationLevel isolationLevel, bool connectionOwnership = false) => connection.BeginScope(connectionOwnership,
        () => connection.BeginTransaction(isolationLevel));

    public static DbCommandScopeOptions BeginScope(this DbConnection connection,
        DbConnectionScopeFlags flags)
    {
        var connectionOwnership = flags.HasFlag(DbConnectionScopeFlags.ConnectionOwnership);
        var withoutTransaction = flags.HasFlag(DbConnectionScopeFlags.WithoutTransaction);

        return connection.BeginScope(
            connectionOwnership,
            withoutTransaction ? static () => null : null);
    }
}
