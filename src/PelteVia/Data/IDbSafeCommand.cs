using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using PelteVia.Data.Internals;

namespace PelteVia.Data;

/// <summary>
/// Contract for a command wrapper whose execute calls report failure through a fallback value
/// instead of an exception. The async Execute* defaults are built on the Try* methods, so an
/// implementation only has to supply the Try* members.
/// </summary>
public interface IDbSafeCommand : IDbCommand
{
	/// <summary>
	/// Expose the internal wrapped <see cref="IDbCommand"/> used
	/// </summary>
	IDbCommand UnsafeCommand { get; }

	/// <summary>
	/// Default fallback value for a failed <see cref="ExecuteNonQuery(int)"/> call, or when using <see cref="ExecuteNonQueryAsync(CancellationToken)"/> (<c>-1</c> by default).
	/// </summary>
	int DefaultNonQueryFallback { get; set; }

	/// <summary>
	/// Default fallback value for a failed <see cref="ExecuteScalar(object?)"/> call, or when using <see cref="ExecuteScalarAsync(CancellationToken)"/>, default is <see langword="null" />.
	/// </summary>
	object? DefaultScalarFallback { get; set; }

	/// <summary>
	/// Default fallback <see cref="DataTable"/> value for a failed <see cref="ExecuteReader(DataTable?)"/> call (empty <see cref="DataTable"/> by default).
	/// </summary>
	System.Data.DataTable DefaultReaderFallback { get; set; }

	/// <summary>
	/// Default behaviour when using <see cref="ExecuteReader(DataTable?)"/> or <see cref="ExecuteReaderAsync(DataTable?, CancellationToken)"/> without the respective behaviour overridden parameter (default is <see cref="CommandBehavior.SequentialAccess"/>).
	/// </summary>
	CommandBehavior DefaultBehavior { get; set; }

	/// <summary>
	/// Execute a SQL <c>INSERT</c>, <c>DELETE</c>, or <c>UPDATE</c> statement.
	/// Return <see langword="null" /> instead of throwing an exception, if any exception occurs while calling <see cref="IDbCommand.ExecuteNonQuery()"/>.
	/// </summary>
	/// <remarks>
	/// If the SQL statement is not an <c>INSERT</c>, <c>DELETE</c>, or <c>UPDATE</c> statement, the return value is <see langword="null" />.
	/// </remarks>
	int? TryExecuteNonQuery();

	/// <summary>
	/// Execute a specified SQL statement, then return the first column of the first row of the resulting <see cref="IDataReader"/>.
	/// Return <see langword="null" /> instead of throwing an exception, if any exception occurs while calling <see cref="IDbCommand.ExecuteScalar"/>.
	/// </summary>
	object? TryExecuteScalar();

	/// <summary>
	/// Create an <see cref="IDataReader"/>, setting the specified <paramref name="behavior"/>.
	/// Return <see langword="null" /> instead of throwing an exception, if any exception occurs while calling <see cref="IDbCommand.ExecuteReader(CommandBehavior)"/>.
	/// </summary>
	IDataReader? TryExecuteReader(CommandBehavior behavior);

	/// <summary>
	/// Create an <see cref="IDataReader"/>.
	/// Return <see langword="null" /> instead of throwing an exception, if any exception occurs while calling <see cref="IDbCommand.ExecuteReader()"/>.
	/// </summary>
	/// <remarks>
	/// Uses the <see cref="IDbSafeCommand.DefaultBehavior"/> currently set.
	/// </remarks>
	IDataReader? TryExecuteReader();

	/// <summary>
	/// Execute a SQL <c>INSERT</c>, <c>DELETE</c>, or <c>UPDATE</c> statement.
	/// Returns the specified <paramref name="fallback"/> value instead of throwing an exception, if any exception occurs while calling <see cref="IDbCommand.ExecuteNonQuery()"/>.
	/// </summary>
	/// <remarks>
	/// If the SQL statement is not an <c>INSERT</c>, <c>DELETE</c>, or <c>UPDATE</c> statement, the return value is <c><paramref name="fallback"/></c>.
	/// </remarks>
	int ExecuteNonQuery(int fallback);

	/// <summary>
	/// Execute a specified SQL statement, then return the first column of the first row of the resulting <see cref="IDataReader"/>.
	/// Returns the specified <paramref name="fallback"/> value instead of throwing an exception, if any exception occurs while calling <see cref="IDbCommand.ExecuteScalar"/>.
	/// </summary>
	object? ExecuteScalar(object? fallback);

	/// <summary>
	/// Create a <see cref="DbDataReader"/>, setting the specified <paramref name="behavior"/>.
	/// Returns a <see cref="DbDataReader"/> created from an empty <see cref="DataTable"/> instead of throwing an exception, if any exception occurs while calling <see cref="IDbCommand.ExecuteReader(CommandBehavior)"/>.
	/// </summary>
	/// <remarks>
	/// May return <see langword="null"/> if <paramref name="fallback"/> is explicitly valued to <see langword="null"/>.
	/// </remarks>
	DbDataReader ExecuteReader(CommandBehavior behavior, DataTable? fallback = null);

	/// <summary>
	/// Create a <see cref="DbDataReader"/>, using the <see cref="IDbSafeCommand.DefaultBehavior"/>.
	/// Returns a <see cref="DbDataReader"/> created from an empty <see cref="DataTable"/> instead of throwing an exception, if any exception occurs while calling <see cref="IDbCommand.ExecuteReader()"/>.
	/// </summary>
	/// <remarks>
	/// May return <see langword="null"/> if <paramref name="fallback"/> is explicitly valued to <see langword="null"/>.
	/// </remarks>
	DbDataReader ExecuteReader(DataTable? fallback = null);

	/// <summary>
	/// Execute a SQL <c>INSERT</c>, <c>DELETE</c>, or <c>UPDATE</c> statement, and returns <see langword="null" /> if any exception occurs.
	/// </summary>
	ValueTask<int?> TryExecuteNonQueryAsync(CancellationToken cancellationToken);

	/// <summary>
	/// Execute a specified SQL statement, then return the first column of the first row of the resulting <see cref="IDataReader"/>.
	/// Returns <see langword="null" /> instead of throwing an exception, if any exception occurs while calling <see cref="IDbCommand.ExecuteScalar"/>.
	/// </summary>
	ValueTask<object?> TryExecuteScalarAsync(CancellationToken cancellationToken);

	/// <summary>
	/// Create an <see cref="IDataReader"/>, setting the specified <paramref name="behavior"/>.
	/// Returns <see langword="null" /> instead of throwing an exception, if any exception occurs while calling <see cref="IDbCommand.ExecuteReader(CommandBehavior)"/>.
	/// </summary>
	ValueTask<IDataReader?> TryExecuteReaderAsync(CommandBehavior behavior, CancellationToken cancellationToken);

	/// <summary>
	/// Create an <see cref="IDataReader"/>.
	/// Return <see langword="null" /> instead of throwing an exception, if any exception occurs while calling <see cref="IDbCommand.ExecuteReader()"/>.
	/// </summary>
	/// <remarks>
	/// Using the <see cref="IDbSafeCommand.DefaultBehavior"/> currently set.
	/// </remarks>
	ValueTask<IDataReader?> TryExecuteReaderAsync(CancellationToken cancellationToken);

	/// <summary>
	/// Prepare this command to be executed.
	/// </summary>
	Task PrepareAsync(CancellationToken cancellationToken = default);

	/// <summary>
	/// Execute a SQL <c>INSERT</c>, <c>DELETE</c>, or <c>UPDATE</c> statement, and returns <paramref name="fallback"/> if any exception occurs.
	/// </summary>
	async Task<int> ExecuteNonQueryAsync(int fallback, CancellationToken cancellationToken) =>
		await TryExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) ?? fallback;

	/// <summary>
	/// Execute a specified SQL statement, then return the first column of the first row of the resulting <see cref="IDataReader"/>.
	/// Returns the specified <paramref name="fallback"/> value instead of throwing an exception, if any exception occurs while calling <see cref="IDbCommand.ExecuteScalar"/>.
	/// </summary>
	async Task<object?> ExecuteScalarAsync(object? fallback, CancellationToken cancellationToken) =>
		await TryExecuteScalarAsync(cancellationToken).ConfigureAwait(false) ?? fallback;

	/// <summary>
	/// Create a <see cref="DbDataReader"/>, setting the specified <paramref name="behavior"/>.
	/// Returns a <see cref="DbDataReader"/> created from <paramref name="fallback"/>, or from an empty <see cref="DataTable"/>, instead of throwing an exception, if any exception occurs while calling <see cref="IDbCommand.ExecuteReader(CommandBehavior)"/>.
	/// </summary>
	async Task<DbDataReader> ExecuteReaderAsync(CommandBehavior behavior, DataTable? fallback = null, CancellationToken cancellationToken = default) =>
		(DbDataReader?)await TryExecuteReaderAsync(behavior, cancellationToken).ConfigureAwait(false)
			?? (fallback ?? DbHelpers.EmptyTable).CreateDataReader();

	/// <summary>
	/// Create a <see cref="DbDataReader"/>, using the <see cref="IDbSafeCommand.DefaultBehavior"/>.
	/// Returns a <see cref="DbDataReader"/> created from <paramref name="fallback"/>, or from an empty <see cref="DataTable"/>, instead of throwing an exception, if any exception occurs while calling <see cref="IDbCommand.ExecuteReader()"/>.
	/// </summary>
	Task<DbDataReader> ExecuteReaderAsync(DataTable? fallback = null, CancellationToken cancellationToken = default)
		=> ExecuteReaderAsync(DefaultBehavior, fallback, cancellationToken);

	/// <summary>
	/// Execute a SQL <c>INSERT</c>, <c>DELETE</c>, or <c>UPDATE</c> statement, and returns <see cref="IDbSafeCommand.DefaultNonQueryFallback"/> if any exception occurs.
	/// </summary>
	Task<int> ExecuteNonQueryAsync(CancellationToken cancellationToken)
		=> ExecuteNonQueryAsync(DefaultNonQueryFallback, cancellationToken);

	/// <summary>
	/// Execute a specified SQL statement, then return the first column of the first row of the resulting <see cref="IDataReader"/>.
	/// Returns <see cref="IDbSafeCommand.DefaultScalarFallback"/> instead of throwing an exception, if any exception occurs while calling <see cref="IDbCommand.ExecuteScalar"/>.
	/// </summary>
	Task<object?> ExecuteScalarAsync(CancellationToken cancellationToken)
		=> ExecuteScalarAsync(DefaultScalarFallback, cancellationToken);
}
