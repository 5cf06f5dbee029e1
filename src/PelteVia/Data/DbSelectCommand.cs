/*
 * Executes a command and an optional count command, turning their readers into lazily enumerated
 * results or a single value. Every enumerating method opens its reader inside an iterator, so the
 * reader is disposed when enumeration ends or the enumerator is disposed. In the counted methods
 * the count comes from a separate execution of the count command, not from the rows read. The
 * explicit interface members adapt delegates typed on the base reader to this class's TReader
 * overloads.
 */
using System.Data;
using System.Data.Common;
using System.Runtime.CompilerServices;
using PelteVia.Collections;
using Base = PelteVia.Data.DbSelectCommand<System.Data.Common.DbCommand, System.Data.Common.DbDataReader>;

namespace PelteVia.Data;

/// <summary>
/// A select command paired with the count form of the same query. Fetch hands the whole reader to a
/// generator; Select maps each row through a selector. Nothing runs until the result is enumerated.
/// </summary>
public class DbSelectCommand<TCommand, TReader> : IDbSelectCommand
	where TCommand : DbCommand
	where TReader : DbDataReader
{
	/// <summary>
	/// Generators receive the reader before its first row and must call Read themselves; selectors
	/// receive it already on a row.
	/// </summary>
	public delegate IEnumerable<T> EnumerableGenerator<T>(TReader reader);
	public delegate IEnumerable<T> CountedEnumerableGenerator<T>(TReader reader, long count);
	public delegate IAsyncEnumerable<T> AsyncEnumerableGenerator<T>(TReader reader, CancellationToken cancellationToken);
	public delegate IAsyncEnumerable<T> AsyncCountedEnumerableGenerator<T>(TReader reader, long count, CancellationToken cancellationToken);
	public delegate T EnumerableSelector<T>(TReader reader);
	public delegate Optional<T> EnumerableOptionalSelector<T>(TReader reader);
	public delegate T CountedEnumerableSelector<T>(TReader reader, in AsyncCountablePosition position);
	public delegate ValueTask<T> AsyncEnumerableSelector<T>(TReader reader, CancellationToken cancellationToken);
	public delegate ValueTask<Optional<T>> AsyncEnumerableOptionalSelector<T>(TReader reader, CancellationToken cancellationToken);
	public delegate ValueTask<T> AsyncCountedEnumerableSelector<T>(TReader reader, AsyncCountablePosition position, CancellationToken cancellationToken);

	/// <param name="command">The select itself.</param>
	/// <param name="countCommand">The count form of the select; without it the counted methods throw
	/// <see cref="NotSupportedException"/>.</param>
	public DbSelectCommand(TCommand command, TCommand? countCommand = null)
	{
		// Only the select is required; a missing count command is detected when a counted method
		// runs.
		Command = command ?? throw new ArgumentNullException(nameof(command));
		CountCommand = countCommand;
	}

	public TCommand Command { get; }
	public TCommand? CountCommand { get; }
	IDbCommand IDbSelectCommand.Command => Command;

	#region Execution

	/// <summary>
	/// The cast throws InvalidCastException if the provider's reader is not a TReader.
	/// </summary>
	public TReader ExecuteSelect() => (TReader)Command.ExecuteReader();

	public async Task<TReader> ExecuteSelectAsync(CancellationToken cancellationToken = default)
		=> (TReader)await Command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);

	/// <summary>
	/// Convert.ToInt64 accepts the provider's integer scalar types; a null scalar becomes 0, while
	/// DBNull throws InvalidCastException.
	/// </summary>
	public long ExecuteCount() => Convert.ToInt64(RequireCountCommand().ExecuteScalar());

	public async ValueTask<long> ExecuteCountAsync(CancellationToken cancellationToken = default)
		=> Convert.ToInt64(await RequireCountCommand().ExecuteScalarAsync(cancellationToken).ConfigureAwait(false));

	private TCommand RequireCountCommand()
		=> CountCommand ?? throw new NotSupportedException("Il comando di selezione non ha un comando di conteggio.");

	#endregion

	#region Fetch

	/// <summary>
	/// As an iterator, nothing runs when this is called; the select executes on the first MoveNext,
	/// and the using keeps the reader open across yields until enumeration finishes.
	/// </summary>
	public IEnumerable<T> Fetch<T>(EnumerableGenerator<T> generator)
	{
		using var reader = ExecuteSelect();
		foreach (var item in generator(reader))
			yield return item;
	}

	/// <summary>
	/// Iterators cannot have out parameters, so the count runs eagerly right here, while the select
	/// itself stays lazy inside Fetch.
	/// </summary>
	public IEnumerable<T> FetchCounted<T>(out long count, CountedEnumerableGenerator<T> generator)
	{
		var rowCount = count = ExecuteCount();
		return Fetch(reader => generator(reader, rowCount));
	}

	/// <summary>
	/// EnumeratorCancellation merges a token given to GetAsyncEnumerator with this parameter. The
	/// merged token reaches both the generator and its enumeration.
	/// </summary>
	public async IAsyncEnumerable<T> FetchAsync<T>(AsyncEnumerableGenerator<T> generator,
		[EnumeratorCancellation] CancellationToken cancellationToken = default)
	{
		await using var reader = await ExecuteSelectAsync(cancellationToken).ConfigureAwait(false);
		await foreach (var item in generator(reader, cancellationToken).WithCancellation(cancellationToken).ConfigureAwait(false))
			yield return item;
	}

	/// <summary>
	/// The core runs its own count when enumerated; it does not reuse the count function passed
	/// alongside it.
	/// </summary>
	public IAsyncCountableEnumerable<T> FetchCountedAsync<T>(AsyncCountedEnumerableGenerator<T> generator, CancellationToken cancellationToken = default)
		=> new AsyncCountableEnumerable<T>(ExecuteCountAsync, FetchCountedCoreAsync(generator, cancellationToken));

	private async IAsyncEnumerable<T> FetchCountedCoreAsync<T>(AsyncCountedEnumerableGenerator<T> generator,
		[EnumeratorCancellation] CancellationToken cancellationToken)
	{
		// The count query finishes before the select opens its reader, so a generator always
		// receives a known count.
		var count = await ExecuteCountAsync(cancellationToken).ConfigureAwait(false);
		await foreach (var item in FetchAsync((reader, ct) => generator(reader, count, ct), cancellationToken).ConfigureAwait(false))
			yield return item;
	}

	#endregion

	#region Select

	public IEnumerable<T> Select<T>(EnumerableSelector<T> selector)
	{
		using var reader = ExecuteSelect();
		while (reader.Read())
			yield return selector(reader);
	}

	public IEnumerable<T> Select<T>(EnumerableOptionalSelector<T> selector)
	{
		// Rows whose selector gives no value are skipped.
		using var reader = ExecuteSelect();
		while (reader.Read())
			if (selector(reader).TryGetValue(out var value))
				yield return value;
	}

	/// <summary>
	/// Same split as FetchCounted: the count is taken on the call, and rows are read only once the
	/// result is enumerated.
	/// </summary>
	public IEnumerable<T> SelectCounted<T>(out long count, CountedEnumerableSelector<T> selector)
	{
		var rowCount = count = ExecuteCount();
		return SelectCountedCore(rowCount, selector);
	}

	private IEnumerable<T> SelectCountedCore<T>(long count, CountedEnumerableSelector<T> selector)
	{
		// Current advances after each yielded row, so the selector for a row sees that row's
		// position next to the fixed total.
		var position = new AsyncCountablePosition { Count = count };
		using var reader = ExecuteSelect();
		for (; reader.Read(); position.Current++)
			yield return selector(reader, in position);
	}

	public async IAsyncEnumerable<T> SelectAsync<T>(AsyncEnumerableSelector<T> selector,
		[EnumeratorCancellation] CancellationToken cancellationToken = default)
	{
		await using var reader = await ExecuteSelectAsync(cancellationToken).ConfigureAwait(false);
		while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
			yield return await selector(reader, cancellationToken).ConfigureAwait(false);
	}

	public async IAsyncEnumerable<T> SelectAsync<T>(AsyncEnumerableOptionalSelector<T> selector,
		[EnumeratorCancellation] CancellationToken cancellationToken = default)
	{
		await using var reader = await ExecuteSelectAsync(cancellationToken).ConfigureAwait(false);
		while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
			if ((await selector(reader, cancellationToken).ConfigureAwait(false)).TryGetValue(out var value))
				yield return value;
	}

	public IAsyncCountableEnumerable<T> SelectCountedAsync<T>(AsyncCountedEnumerableSelector<T> selector, CancellationToken cancellationToken = default)
		=> new AsyncCountableEnumerable<T>(ExecuteCountAsync, SelectCountedCoreAsync(selector, cancellationToken));

	private async IAsyncEnumerable<T> SelectCountedCoreAsync<T>(AsyncCountedEnumerableSelector<T> selector,
		[EnumeratorCancellation] CancellationToken cancellationToken)
	{
		// The async selector's delegate takes the position by value, so each row gets a copy taken
		// before Current advances.
		var position = new AsyncCountablePosition { Count = await ExecuteCountAsync(cancellationToken).ConfigureAwait(false) };
		await using var reader = await ExecuteSelectAsync(cancellationToken).ConfigureAwait(false);
		for (; await reader.ReadAsync(cancellationToken).ConfigureAwait(false); position.Current++)
			yield return await selector(reader, position, cancellationToken).ConfigureAwait(false);
	}

	#endregion

	#region Single

	/// <summary>
	/// The one mapped row; <see langword="default"/> when there is none.
	/// </summary>
	/// <exception cref="InvalidOperationException">The select yields more than one row.</exception>
	public T Single<T>(EnumerableSelector<T> selector)
	{
		// Calls Read a second time to prove there is no further row. With two rows the selector
		// has already run on the first when the exception is thrown.
		using var reader = ExecuteSelect();
		// For a value type T, no row gives T's default, which callers cannot tell apart from a row
		// that maps to that value.
		if (!reader.Read())
			return default!;

		var result = selector(reader);
		return reader.Read() ? throw EMoreThanOneRow() : result;
	}

	/// <inheritdoc cref="Single{T}(EnumerableSelector{T})"/>
	public async Task<T> SingleAsync<T>(AsyncEnumerableSelector<T> selector, CancellationToken cancellationToken = default)
	{
		await using var reader = await ExecuteSelectAsync(cancellationToken).ConfigureAwait(false);
		if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
			return default!;

		var result = await selector(reader, cancellationToken).ConfigureAwait(false);
		return await reader.ReadAsync(cancellationToken).ConfigureAwait(false) ? throw EMoreThanOneRow() : result;
	}

	/// <summary>
	/// The command text goes into the message so the failing query can be identified.
	/// </summary>
	private InvalidOperationException EMoreThanOneRow()
		=> new($"La selezione restituisce più di una riga: {Command.CommandText}");

	#endregion

	#region IDbSelectCommand

	/// <summary>
	/// The interface delegates are typed on DbDataReader. Delegate types do not convert into one
	/// another even with matching signatures, so each is wrapped in a lambda that TReader
	/// satisfies.
	/// </summary>
	IEnumerable<T> IDbSelectCommand.Fetch<T>(Base.EnumerableGenerator<T> generator) => Fetch<T>(reader => generator(reader));
	IEnumerable<T> IDbSelectCommand.FetchCounted<T>(out long count, Base.CountedEnumerableGenerator<T> generator) => FetchCounted<T>(out count, (reader, n) => generator(reader, n));
	IAsyncEnumerable<T> IDbSelectCommand.FetchAsync<T>(Base.AsyncEnumerableGenerator<T> generator, CancellationToken cancellationToken) => FetchAsync<T>((reader, ct) => generator(reader, ct), cancellationToken);
	IAsyncCountableEnumerable<T> IDbSelectCommand.FetchCountedAsync<T>(Base.AsyncCountedEnumerableGenerator<T> generator, CancellationToken cancellationToken) => FetchCountedAsync<T>((reader, n, ct) => generator(reader, n, ct), cancellationToken);
	IEnumerable<T> IDbSelectCommand.Select<T>(Base.EnumerableSelector<T> selector) => Select<T>(reader => selector(reader));
	IEnumerable<T> IDbSelectCommand.Select<T>(Base.EnumerableOptionalSelector<T> selector) => Select<T>(reader => selector(reader));
	/// <summary>
	/// The lambda keeps the in modifier so the position still passes by reference through the
	/// wrapper.
	/// </summary>
	IEnumerable<T> IDbSelectCommand.SelectCounted<T>(out long count, Base.CountedEnumerableSelector<T> selector) => SelectCounted<T>(out count, (TReader reader, in AsyncCountablePosition position) => selector(reader, in position));
	IAsyncEnumerable<T> IDbSelectCommand.SelectAsync<T>(Base.AsyncEnumerableSelector<T> selector, CancellationToken cancellationToken) => SelectAsync<T>((reader, ct) => selector(reader, ct), cancellationToken);
	IAsyncEnumerable<T> IDbSelectCommand.SelectAsync<T>(Base.AsyncEnumerableOptionalSelector<T> selector, CancellationToken cancellationToken) => SelectAsync<T>((reader, ct) => selector(reader, ct), cancellationToken);
	IAsyncCountableEnumerable<T> IDbSelectCommand.SelectCountedAsync<T>(Base.AsyncCountedEnumerableSelector<T> selector, CancellationToken cancellationToken) => SelectCountedAsync<T>((reader, position, ct) => selector(reader, position, ct), cancellationToken);
	T IDbSelectCommand.Single<T>(Base.EnumerableSelector<T> selector) => Single<T>(reader => selector(reader));
	Task<T> IDbSelectCommand.SingleAsync<T>(Base.AsyncEnumerableSelector<T> selector, CancellationToken cancellationToken) => SingleAsync<T>((reader, ct) => selector(reader, ct), cancellationToken);

	#endregion
}
