/*
 * Three readonly struct wrappers let await and await foreach over a countable sequence, a counted
 * sequence or an async enumerator go through LibValueTask, whose awaiter uses
 * ConfigureAwait(false). Each wrapper keeps the interface in AsInterface and forwards every member
 * to it. Results that are themselves sequences or enumerators are wrapped again, so the caller
 * stays on the wrapper types across chained calls. The two sequence wrappers both hand out
 * LibCountableEnumerator.
 */
#nullable enable

using System;
using System.Threading;
using PelteVia.Threading.Internals;
using JetBrains.Annotations;

namespace PelteVia.Threading;

/// <summary>
/// Awaitable di <see cref="PelteVia.Collections.IAsyncCountableEnumerable{T}"/>.
/// </summary>
[PublicAPI]
public readonly struct LibCountableEnumerableAwaitable<T>
{
	/// <summary>
	/// La sequenza.
	/// </summary>
	public readonly Collections.IAsyncCountableEnumerable<T> AsInterface;

	/// <summary>
	/// Stores the instance as given with no null check, so a null only fails when a member is first
	/// called.
	/// </summary>
	public LibCountableEnumerableAwaitable(Collections.IAsyncCountableEnumerable<T> instance)
	{
		AsInterface = instance;
	}

	/// <summary inheritdoc cref="Collections.IAsyncCountableEnumerable{T}.CountAsync" />
	public LibValueTask<long> CountAsync(CancellationToken cancellationToken = default)
	{
		// The explicit cast goes through one of LibValueTask<long>'s conversions, so the caller
		// can await the count like any other LibValueTask.
		return (LibValueTask<long>)AsInterface.CountAsync(cancellationToken);
	}

	/// <summary inheritdoc cref="Collections.IAsyncCountableEnumerable{T}.ToAsyncCountedEnumerable" />
	public async LibValueTask<LibCountedEnumerableAwaitable<T>> ToAsyncCountedEnumerable(
		CancellationToken cancellationToken = default
	)
	{
		// Awaits the interface result without returning to the captured context, then wraps it so
		// callers get the struct rather than the bare interface.
		var interfaceResult = await AsInterface.ToAsyncCountedEnumerable(cancellationToken).ConfigureAwait(false);
		return new LibCountedEnumerableAwaitable<T>(interfaceResult);
	}

	/// <summary inheritdoc cref="System.Collections.Generic.IAsyncEnumerable{T}.GetAsyncEnumerator"/>
	public LibCountableEnumerator<T> GetAsyncEnumerator(
		CancellationToken cancellationToken = default
	) => new(AsInterface.GetAsyncEnumerator(cancellationToken));
}

/// <summary>
/// Awaitable di <see cref="PelteVia.Collections.IAsyncCountedEnumerable{T}"/>.
/// </summary>
[PublicAPI]
public readonly struct LibCountedEnumerableAwaitable<T>
{
	/// <summary>
	/// La sequenza.
	/// </summary>
	public readonly Collections.IAsyncCountedEnumerable<T> AsInterface;

	public LibCountedEnumerableAwaitable(Collections.IAsyncCountedEnumerable<T> instance)
	{
		AsInterface = instance;
	}

	/// <summary inheritdoc cref="Collections.IAsyncCountedEnumerable{T}.Count" />
	public long Count => AsInterface.Count;

	/// <summary inheritdoc cref="Collections.IAsyncCountableEnumerable{T}.ToAsyncCountedEnumerable" />
	public async LibValueTask<LibCountedEnumerableAwaitable<T>> ToAsyncCountedEnumerable(
		CancellationToken cancellationToken = default
	)
	{
		// Same path as the countable wrapper: the counted sequence returned by the interface is
		// re-wrapped so the chain keeps working on the struct.
		var interfaceResult = await AsInterface.ToAsyncCountedEnumerable(cancellationToken).ConfigureAwait(false);
		return new LibCountedEnumerableAwaitable<T>(interfaceResult);
	}

	/// <summary inheritdoc cref="System.Collections.Generic.IAsyncEnumerable{T}.GetAsyncEnumerator"/>
	public LibCountableEnumerator<T> GetAsyncEnumerator(
		CancellationToken cancellationToken = default
	) => new(AsInterface.GetAsyncEnumerator(cancellationToken));
}

/// <summary>
/// Awaitable di <see cref="System.Collections.Generic.IAsyncEnumerator{T}"/>.
/// </summary>
[PublicAPI]
public readonly struct LibCountableEnumerator<T>
{
	/// <summary>
	/// L'enumeratore.
	/// </summary>
	public readonly System.Collections.Generic.IAsyncEnumerator<T> AsInterface;

	/// <summary>
	/// MoveNextAsync and DisposeAsync pass through AsLibAwaitable, so an await foreach over the
	/// sequence wrappers awaits LibValueTask values.
	/// </summary>
	public LibCountableEnumerator(System.Collections.Generic.IAsyncEnumerator<T> instance)
	{
		AsInterface = instance;
	}

	/// <summary inheritdoc cref="System.Collections.Generic.IAsyncEnumerator{T}.Current"/>
	public T Current => AsInterface.Current;

	/// <summary inheritdoc cref="System.Collections.Generic.IAsyncEnumerator{T}.DisposeAsync"/>
	public LibValueTask DisposeAsync() => AsInterface.DisposeAsync().AsLibAwaitable();

	/// <summary inheritdoc cref="System.Collections.Generic.IAsyncEnumerator{T}.MoveNextAsync"/>
	public LibValueTask<bool> MoveNextAsync() => AsInterface.MoveNextAsync().AsLibAwaitable();
}
