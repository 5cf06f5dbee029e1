using System;

namespace ALVERO.Resilience;

/// <summary>
/// Represents a single acquired lock section for an <see cref="AlveroAsyncRetryLock"/>.
/// Think of this as a "hall pass" issued by the hall monitor.
///
/// Disposing this section releases the lock and allows the next student to enter.
/// </summary>
public readonly record struct AlveroAsyncRetryLockSection : IDisposable
{
	private readonly IDisposable? _lockDisposableState;
	private readonly AlveroAsyncRetryLock _retryLock;
	private readonly bool _shouldRetry;

	/// <summary>
	/// Initializes a new instance of <see cref="AlveroAsyncRetryLockSection"/>.
	/// </summary>
	internal AlveroAsyncRetryLockSection(AlveroAsyncRetryLock retryLock, IDisposable? lockDisposableState, bool shouldRetry)
	{
		// When LockAsync gets a null lock it returns default, leaving every field null or false.
		this._retryLock = retryLock;
		this._lockDisposableState = lockDisposableState;
		this._shouldRetry = shouldRetry;
	}

	/// <summary>
	/// Returns <c>true</c> if lock state was actually acquired.
	/// This is used to avoid unlocking something that was never taken.
	/// </summary>
	public bool IsCritical => this._lockDisposableState is { };

	/// <summary>
	/// Determines if the current caller should attempt its protected work now.
	///
	/// Think of this as checking the classroom before acting:
	/// - If nothing has happened yet, proceed.
	/// - If the retry counter changed while waiting, skip and let the loop retry.
	/// </summary>
	public bool ShouldRetry => this._shouldRetry;

	/// <summary>
	/// Allows the implicit retry loop to mark that a critical action was actually performed.
	/// Typically this is unnecessary for explicit retry loops but is useful for flows that
	/// need to verify whether a critical action happened before deciding to retry.
	/// </summary>
	public void NotifyRetry() => this._retryLock?.IncrementRetries();

	/// <summary>
	/// Releases the underlying Nito.AsyncLock so another waiting task can proceed.
	/// </summary>
	public void Dispose() => this._lockDisposableState?.Dispose();
}
