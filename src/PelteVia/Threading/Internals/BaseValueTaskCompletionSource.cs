/*
 * Completes a ValueTask or ValueTask<T> once per cycle by guarding a
 * ManualResetValueTaskSourceCore with an interlocked flag. Each Try method first claims the flag
 * through TrySet and only then writes a result or exception into _helper. The matching Set method
 * throws InvalidOperationException when that claim fails. Every cancellation form stores an
 * OperationCanceledException as the exception. Reset reopens both the flag and the core, and the
 * IValueTaskSource members forward to _helper with the caller's token.
 */
#nullable enable

using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks.Sources;
using JetBrains.Annotations;

namespace PelteVia.Threading.Internals;

[EditorBrowsable(EditorBrowsableState.Never)]
[PublicAPI]
public abstract class BaseValueTaskCompletionSource<T> : IBaseValueTaskCompletionSource, IValueTaskSource, IValueTaskSource<T>
{
	/// <summary>
	/// Holds 0 while the source is open and 1 once a completion has been claimed; only Reset sets
	/// it back to 0.
	/// </summary>
	private int _wasSet;
	/// <summary>
	/// Mutable struct kept as a field so calls act on the stored core; copying it into a local
	/// would complete the copy instead.
	/// </summary>
	private protected ManualResetValueTaskSourceCore<T> _helper;

	private protected BaseValueTaskCompletionSource() { }

	private protected void SetResult(T result)
	{
		if (!TrySetResult(result))
		{
			throw WasAlreadySet();
		}
	}

	public void SetException(Exception ex)
	{
		if (!TrySetException(ex))
		{
			throw WasAlreadySet();
		}
	}

	public void SetCanceled()
	{
		if (!TrySetCanceled())
		{
			throw WasAlreadySet();
		}
	}

	public void SetCanceled(CancellationToken cancellationToken)
	{
		if (!TrySetCanceled(cancellationToken))
		{
			throw WasAlreadySet();
		}
	}

	public void SetCanceled(OperationCanceledException canceledException)
	{
		if (!TrySetCanceled(canceledException))
		{
			throw WasAlreadySet();
		}
	}

	private protected bool TrySetResult(T result)
	{
		if (!TrySet())
		{
			return false;
		}

		_helper.SetResult(result);
		return true;
	}

	public bool TrySetException(Exception ex)
	{
		if (!TrySet())
		{
			return false;
		}

		_helper.SetException(ex);
		return true;
	}

	public bool TrySetCanceled(OperationCanceledException canceledException)
	{
		if (!TrySet())
		{
			return false;
		}

		// Stored as an exception because the core then reports Canceled from GetStatus and
		// rethrows it from GetResult.
		_helper.SetException(canceledException);
		return true;
	}

	public bool TrySetCanceled(CancellationToken cancellationToken)
	{
		if (!TrySet())
		{
			return false;
		}

		_helper.SetException(new OperationCanceledException(cancellationToken));

		return true;
	}

	public bool TrySetCanceled()
	{
		return TrySetCanceled(VtcsHelper.ECanceled);
	}

	protected internal virtual void Reset()
	{
		// _helper.Reset changes the core's Version, and so Token, so ValueTasks built with the
		// earlier token no longer match this source.
		Interlocked.Exchange(ref _wasSet, 0);
		_helper.Reset();
	}

	/// <summary>
	/// True only for the one caller that moves the flag from 0 to 1; concurrent or later callers
	/// get false.
	/// </summary>
	private bool TrySet() => Interlocked.CompareExchange(ref _wasSet, 1, 0) == 0;

	public short Token => _helper.Version;

	ValueTaskSourceStatus IValueTaskSource<T>.GetStatus(short token)
	{
		return _helper.GetStatus(token);
	}

	void IValueTaskSource.OnCompleted(Action<object?> continuation, object? state, short token, ValueTaskSourceOnCompletedFlags flags)
	{
		_helper.OnCompleted(continuation, state, token, flags);
	}

	void IValueTaskSource.GetResult(short token)
	{
		_helper.GetResult(token);
	}

	ValueTaskSourceStatus IValueTaskSource.GetStatus(short token)
	{
		return _helper.GetStatus(token);
	}

	void IValueTaskSource<T>.OnCompleted(Action<object?> continuation, object? state, short token, ValueTaskSourceOnCompletedFlags flags)
	{
		_helper.OnCompleted(continuation, state, token, flags);
	}

	T IValueTaskSource<T>.GetResult(short token)
	{
		return _helper.GetResult(token);
	}

	private InvalidOperationException WasAlreadySet() => new($"Tentativo di assegnazione multipla di {GetType().Name} in assenza di {nameof(Reset)}.");
}
