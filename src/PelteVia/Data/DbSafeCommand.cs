/*
 * Wraps a provider command so that selected database exceptions become fallback results instead of
 * propagating. Each Try method runs the wrapped command and returns null when it throws a
 * TException the predicate accepts; any other exception still escapes. The Execute overloads that
 * take a fallback replace that null with the caller's value, and the standard DbCommand overrides
 * pass in the Default fallback properties, so code using the plain DbCommand API gets fallbacks
 * too. Every other member, including the parameters, connection and transaction, reads and writes
 * the wrapped command directly.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using PelteVia.Data.Internals;

namespace PelteVia.Data;

public class DbSafeCommand<TCommand, TException, TReader> : DbCommand, IDbSafeCommand
    where TCommand : DbCommand
    where TException : DbException
    where TReader : DbDataReader
{
    /// <summary>
    /// Runs inside an exception filter, before the stack unwinds. Returning false lets the
    /// exception propagate unchanged.
    /// </summary>
    private readonly Predicate<TException> _predicate;
    private DataTable _defaultDataTable = DbHelpers.EmptyTable;

    public TCommand UnsafeCommand { get; }

    IDbCommand IDbSafeCommand.UnsafeCommand => UnsafeCommand;

    public int DefaultNonQueryFallback { get; set; } = 0;

    /// <summary>
    /// ExecuteScalar also returns this value when the command itself yields null, not only after a
    /// caught exception, because both cases reach the same ?? operator.
    /// </summary>
    public object? DefaultScalarFallback { get; set; } = null;

    /// <summary>
    /// Null is stored as DbHelpers.EmptyTable, so the reader overrides always have a table to build
    /// a fallback reader from.
    /// </summary>
    public DataTable? DefaultReaderFallback
    {
        get => _defaultDataTable;
        set => _defaultDataTable = value ?? DbHelpers.EmptyTable;
    }

    public CommandBehavior DefaultBehavior { get; set; } = CommandBehavior.Default;

    public DbSafeCommand(TCommand unsafeCommand, Predicate<TException> predicate)
    {
        _predicate = predicate;
        UnsafeCommand = unsafeCommand;
    }

    public TReader? TryExecuteReader() => TryExecuteReader(DefaultBehavior);
    IDataReader? IDbSafeCommand.TryExecuteReader(CommandBehavior behavior) => TryExecuteReader(behavior);
    IDataReader? IDbSafeCommand.TryExecuteReader() => TryExecuteReader();

    public virtual int? TryExecuteNonQuery()
    {
        try
        {
            return UnsafeCommand.ExecuteNonQuery();
        }
        catch (TException e) when (_predicate(e))
        {
            return null;
        }
    }

    public virtual object? TryExecuteScalar()
    {
        try
        {
            return UnsafeCommand.ExecuteScalar();
        }
        catch (TException e) when (_predicate(e))
        {
            return null;
        }
    }

    /// <summary>
    /// The result is cast to TReader. A reader of another type raises InvalidCastException, which
    /// the filter does not catch because it is not a TException.
    /// </summary>
    public virtual TReader? TryExecuteReader(CommandBehavior behavior)
    {
        try
        {
            return (TReader)UnsafeCommand.ExecuteReader(behavior);
        }
        catch (TException e) when (_predicate(e))
        {
            return null;
        }
    }

    /// <summary>
    /// Example: with fallback -1, a filtered failure returns -1, while a successful statement
    /// affecting 0 rows still returns 0, since only null is replaced.
    /// </summary>
    public int ExecuteNonQuery(int fallback) => TryExecuteNonQuery() ?? fallback;

    public object? ExecuteScalar(object? fallback) => TryExecuteScalar() ?? fallback;

    /// <summary>
    /// The cast to DbDataReader? lets ?? combine a TReader with the DataTableReader built from
    /// fallback. A null fallback yields a reader over DbHelpers.EmptyTable.
    /// </summary>
    public DbDataReader ExecuteReader(CommandBehavior behavior, DataTable? fallback = null) =>
        (DbDataReader?)TryExecuteReader(behavior) ?? (fallback ?? DbHelpers.EmptyTable).CreateDataReader();

    public DbDataReader ExecuteReader(DataTable? fallback = null) => ExecuteReader(DefaultBehavior, fallback);

    /// <summary>
    /// These DbCommand overrides route through the fallback overloads. For an exception the
    /// predicate accepts, they return DefaultNonQueryFallback, DefaultScalarFallback or a reader
    /// over DefaultReaderFallback instead of throwing.
    /// </summary>
    public override int ExecuteNonQuery() => ExecuteNonQuery(DefaultNonQueryFallback);

    public override object? ExecuteScalar() => ExecuteScalar(DefaultScalarFallback);

    /// <summary>
    /// Base ExecuteReader calls arrive here and use DefaultReaderFallback.
    /// </summary>
    protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) =>
        ExecuteReader(behavior, DefaultReaderFallback);

    /// <summary>
    /// The async variants mirror the synchronous ones. ConfigureAwait(false) keeps continuations
    /// off the caller's synchronization context, and the predicate filters exceptions raised by the
    /// awaited call.
    /// </summary>
    public virtual async ValueTask<int?> TryExecuteNonQueryAsync(CancellationToken cancellationToken)
    {
        try
        {
            return await UnsafeCommand.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (TException e) when (_predicate(e))
        {
            return null;
        }
    }

    public virtual async ValueTask<object?> TryExecuteScalarAsync(CancellationToken cancellationToken)
    {
        try
        {
            return await UnsafeCommand.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (TException e) when (_predicate(e))
        {
            return null;
        }
    }

    public virtual async ValueTask<TReader?> TryExecuteReaderAsync(CommandBehavior behavior,
        CancellationToken cancellationToken)
    {
        try
        {
            return (TReader)await UnsafeCommand.ExecuteReaderAsync(behavior, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (TException e) when (_predicate(e))
        {
            return null;
        }
    }

    public ValueTask<TReader?> TryExecuteReaderAsync(CancellationToken cancellationToken) => TryExecuteReaderAsync(DefaultBehavior, cancellationToken);

    /// <summary>
    /// These explicit interface implementations await the typed result so that a ValueTask of
    /// TReader can be returned as a ValueTask of IDataReader.
    /// </summary>
    async ValueTask<IDataReader?> IDbSafeCommand.TryExecuteReaderAsync(CommandBehavior behavior, CancellationToken cancellationToken) => await TryExecuteReaderAsync(behavior, cancellationToken).ConfigureAwait(false);
    async ValueTask<IDataReader?> IDbSafeCommand.TryExecuteReaderAsync(CancellationToken cancellationToken) => await TryExecuteReaderAsync(cancellationToken).ConfigureAwait(false);

    public virtual async Task<int> ExecuteNonQueryAsync(int fallback, CancellationToken cancellationToken) =>
        await TryExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) ?? fallback;

    public virtual async Task<object?> ExecuteScalarAsync(object? fallback,
        CancellationToken cancellationToken) =>
        await TryExecuteScalarAsync(cancellationToken).ConfigureAwait(false) ?? fallback;

    /// <summary>
    /// Works like the synchronous reader overload: null from the Try call becomes a reader over
    /// fallback, or over DbHelpers.EmptyTable when fallback is null.
    /// </summary>
    public virtual async Task<DbDataReader> ExecuteReaderAsync(CommandBehavior behavior, DataTable? fallback = null,
        CancellationToken cancellationToken = default) =>
        (DbDataReader?)await TryExecuteReaderAsync(behavior, cancellationToken).ConfigureAwait(false) ??
        (fallback ?? DbHelpers.EmptyTable).CreateDataReader();

    public Task<DbDataReader> ExecuteReaderAsync(DataTable? fallback = null,
        CancellationToken cancellationToken = default) =>
        ExecuteReaderAsync(DefaultBehavior, fallback, cancellationToken);

    public override Task<int> ExecuteNonQueryAsync(CancellationToken cancellationToken) =>
        ExecuteNonQueryAsync(DefaultNonQueryFallback, cancellationToken);

    public override Task<object?> ExecuteScalarAsync(CancellationToken cancellationToken) =>
        ExecuteScalarAsync(DefaultScalarFallback, cancellationToken);

    protected override Task<DbDataReader> ExecuteDbDataReaderAsync(CommandBehavior behavior,
        CancellationToken cancellationToken) => ExecuteReaderAsync(behavior, DefaultReaderFallback, cancellationToken);

    /// <summary>
    /// Cancel and preparation act on the wrapped command, since that is the command that actually
    /// executes.
    /// </summary>
    public override void Cancel() => UnsafeCommand.Cancel();

    public override void Prepare() => UnsafeCommand.Prepare();

    public override Task PrepareAsync(CancellationToken cancellationToken = default) =>
        UnsafeCommand.PrepareAsync(cancellationToken);

    [AllowNull]
    public override string CommandText
    {
        get => UnsafeCommand.CommandText;
        set => UnsafeCommand.CommandText = value;
    }

    public override int CommandTimeout
    {
        get => UnsafeCommand.CommandTimeout;
        set => UnsafeCommand.CommandTimeout = value;
    }

    public override CommandType CommandType
    {
        get => UnsafeCommand.CommandType;
        set => UnsafeCommand.CommandType = value;
    }

    public override UpdateRowSource UpdatedRowSource
    {
        get => UnsafeCommand.UpdatedRowSource;
        set => UnsafeCommand.UpdatedRowSource = value;
    }

    protected override DbConnection? DbConnection
    {
        get => UnsafeCommand.Connection;
        set => UnsafeCommand.Connection = value;
    }

    /// <summary>
    /// Parameters added through this wrapper go into the wrapped command's own collection, and
    /// CreateDbParameter asks that command for a provider parameter.
    /// </summary>
    protected override DbParameterCollection DbParameterCollection => UnsafeCommand.Parameters;

    protected override DbTransaction? DbTransaction
    {
        get => UnsafeCommand.Transaction;
        set => UnsafeCommand.Transaction = value;
    }

    [Browsable(false)]
    [DesignOnly(true)]
    [DefaultValue(true)]
    public override bool DesignTimeVisible
    {
        get => UnsafeCommand.DesignTimeVisible;
        set => UnsafeCommand.DesignTimeVisible = value;
    }

    protected override DbParameter CreateDbParameter() => UnsafeCommand.CreateParameter();
}
