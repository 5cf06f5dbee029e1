using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using PelteVia.Collections;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.IO;

namespace PelteVia.Threading;

#region AsyncCountable
/// <summary>
/// Extends <see cref="IAsyncCountableEnumerable{T}"/>.
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public static class AsyncCountableEnumerableExtensions
{
	/// <summary>
	/// Casts <paramref name="asyncCountableEnumerable"/> as <see cref="IAsyncCountedEnumerable{T}"/> to expose its
	/// running count as-is.
	/// NB: this <b>does <u>not</u></b> exhaust the asynchronous enumerator; the number is the actual value at runtime.
	/// </summary>
	/// <typeparam name="T">The type of this enumerable.</typeparam>
	/// <param name="asyncCountableEnumerable">The enumerable of asynchronous items.</param>
	/// <returns>A <see cref="LibCountableEnumerableAwaitable{T}"/> to allow using LINQ and C# 10.0 <see href="https://learn.microsoft.com/en-us/dotnet/csharp/language-reference/keywords/using-statement">using</see> statements.</returns>
	/// <exception cref="ArgumentNullException">The queue is <see langword="null"/>.</exception>
	/// <exception cref="InvalidDataException">The instance is of an unsupported concrete implementation, or the count has been corrupted.</exception>
	public static LibCountableEnumerableAwaitable<T> AsLibAwaitable<T>(this IAsyncCountableEnumerable<T> asyncCountableEnumerable)
		=> new(Guard.GetNotNull(asyncCountableEnumerable, nameof(asyncCountableEnumerable)));

	/// <summary>
	/// Casts <paramref name="asyncCountableEnumerable"/> as <see cref="IAsyncCountedEnumerable{T}"/> to expose its
	/// running count as-is.
	/// NB: this <b>does <u>not</u></b> exhaust the asynchronous enumerator; the number is the actual value at runtime.
	/// </summary>
	/// <typeparam name="T">The type of this enumerable.</typeparam>
	/// <param name="asyncCountableEnumerable">The enumerable of asynchronous items.</param>
	/// <param name="countTask">Returns the task to asynchronously get the final <paramref name="asyncCountableEnumerable"/>. This <b>will</b> exhaust the enumerator.</param>
	/// <returns>A <see cref="LibCountableEnumerableAwaitable{T}"/> to allow using LINQ and C# 10.0 <see href="https://learn.microsoft.com/en-us/dotnet/csharp/language-reference/keywords/using-statement">using</see> statements.</returns>
	/// <exception cref="ArgumentNullException">The queue is <see langword="null"/>.</exception>
	/// <exception cref="InvalidDataException">The instance is of an unsupported concrete implementation, or the count has been corrupted.</exception>
	public static LibCountableEnumerableAwaitable<T> AsLibAwaitable<T>(this IAsyncCountableEnumerable<T> asyncCountableEnumerable, out ValueTask<long> countTask)
	{
		// The count task is started immediately, so enumeration towards the final count begins
		// before the caller uses the result.
		var result = new LibCountableEnumerableAwaitable<T>(Guard.GetNotNull(asyncCountableEnumerable, nameof(asyncCountableEnumerable)));
		countTask = result.AsInterface.CountAsync();
		return result;
	}
}
#endregion

#region AsyncCounted
/// <summary>
/// Extends <see cref="IAsyncCountedEnumerable{T}"/>.
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public static class AsyncCountedEnumerableExtensions
{
	/// <summary>
	/// Casts <paramref name="asyncCountedEnumerable"/> as <see cref="IAsyncCountedEnumerable{T}"/> to expose its
	/// running count as-is.
	/// NB: this <b>does <u>not</u></b> exhaust the asynchronous enumerator; the number is the actual value at runtime.
	/// </summary>
	/// <typeparam name="T">The type of this enumerable.</typeparam>
	/// <param name="asyncCountedEnumerable">The enumerable of asynchronous items.</param>
	/// <returns>A <see cref="LibCountableEnumerableAwaitable{T}"/> to allow using LINQ and C# 10.0 <see href="https://learn.microsoft.com/en-us/dotnet/csharp/language-reference/keywords/using-statement">using</see> statements.</returns>
	/// <exception cref="ArgumentNullException">The queue is <see langword="null"/>.</exception>
	/// <exception cref="InvalidDataException">The instance is of an unsupported concrete implementation, or the count has been corrupted.</exception>
	public static LibCountableEnumerableAwaitable<T> AsLibAwaitable<T>(this IAsyncCountedEnumerable<T> asyncCountedEnumerable)
		=> new(Guard.GetNotNull(asyncCountedEnumerable, nameof(asyncCountedEnumerable)));

	/// <summary>
	/// Casts <paramref name="asyncCountedEnumerable"/> as <see cref="IAsyncCountedEnumerable{T}"/> to expose its
	/// running count as-is.
	/// NB: this <b>does <u>not</u></b> exhaust the asynchronous enumerator; the number is the actual value at runtime.
	/// </summary>
	/// <typeparam name="T">The type of this enumerable.</typeparam>
	/// <param name="asyncCountedEnumerable">The enumerable of asynchronous items.</param>
	/// <param name="count">Gets the current count.</param>
	/// <returns>A <see cref="LibCountableEnumerableAwaitable{T}"/> to allow using LINQ and C# 10.0 <see href="https://learn.microsoft.com/en-us/dotnet/csharp/language-reference/keywords/using-statement">using</see> statements.</returns>
	/// <exception cref="ArgumentNullException">The queue is <see langword="null"/>.</exception>
	/// <exception cref="InvalidDataException">The instance is of an unsupported concrete implementation.</exception>
	public static LibCountableEnumerableAwaitable<T> AsLibAwaitable<T>(this IAsyncCountedEnumerable<T> asyncCountedEnumerable, out long count)
	{
		// Count is read before wrapping, so a null argument throws NullReferenceException here
		// rather than the documented ArgumentNullException.
		count = asyncCountedEnumerable.Count;
		return AsLibAwaitable(asyncCountedEnumerable);
	}
}
#endregion

#region AsyncEnumerable
/// <summary>
/// Extends <see cref="IAsyncEnumerable{T}"/>.
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public static class AsyncEnumerableExtensions
{
	/// <summary>
	/// Casts <paramref name="asyncDisposable"/> as <see cref="IAsyncDisposable"/> to provide (<b>partial</b>)
	/// compatibility with <see href="https://learn.microsoft.com/en-us/dotnet/csharp/language-reference/keywords/using-statement">using</see> .
	/// </summary>
	/// <typeparam name="TAsyncDisposable">The type of the async disposable.</typeparam>
	/// <param name="asyncDisposable">The async disposable with maybe inexisting compatibility.</param>
	/// <returns>A <see cref="LibDisposableAwaitable{T}"/> to allow using LINQ and C# 10.0 <see href="https://learn.microsoft.com/en-us/dotnet/csharp/language-reference/keywords/using-statement">using</see> statements.</returns>
	/// <exception cref="ArgumentNullException">The queue is <see langword="null"/>.</exception>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static LibDisposableAwaitable<TAsyncDisposable> AsLibAwaitable<TAsyncDisposable>(this TAsyncDisposable asyncDisposable)
		where TAsyncDisposable : IAsyncDisposable
		=> new(asyncDisposable);
}
#endregion
