#nullable enable

using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using JetBrains.Annotations;

namespace PelteVia.Threading;

/// <summary>
/// Awaitable di una <see cref="IAsyncDisposable"/>.
/// </summary>
[PublicAPI]
public readonly struct LibDisposableAwaitable<TAsyncDisposable>
	where TAsyncDisposable : IAsyncDisposable
{
	/// <summary>
	/// Il valore interno.
	/// </summary>
	public readonly TAsyncDisposable Value;

	/// <summary>
	/// Inizializza una nuova istanza della struct <see cref="LibDisposableAwaitable{TAsyncDisposable}"/>.
	/// </summary>
	/// <param name="value">Il valore interno.</param>
	public LibDisposableAwaitable(TAsyncDisposable value)
	{
		// Null is rejected up front so DisposeAsync never dereferences a missing value.
		Value = value.GetNotNull(nameof(value));
	}

	/// <summary>
	/// Hidden from the editor because it exists for await using, which finds DisposeAsync by
	/// pattern; returning the configured awaitable makes disposal skip the caller's context too.
	/// </summary>
	[DebuggerNonUserCode]
	[EditorBrowsable(EditorBrowsableState.Never)]
	public ConfiguredValueTaskAwaitable DisposeAsync()
	{
		var awaitable = Value.DisposeAsync();
		return awaitable.ConfigureAwait(false);
	}

	public static implicit operator LibDisposableAwaitable<TAsyncDisposable>(TAsyncDisposable value)
	{
		return new LibDisposableAwaitable<TAsyncDisposable>(value);
	}

	public static implicit operator TAsyncDisposable(LibDisposableAwaitable<TAsyncDisposable> awaitable)
	{
		return awaitable.Value;
	}
}
