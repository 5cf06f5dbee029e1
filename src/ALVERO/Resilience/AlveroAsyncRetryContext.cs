using PelteVia.Resilience;

using System;

namespace ALVERO.Resilience;

/// <summary>
///   <para>
///     An execution barrier built on top of the async <see cref="AsyncRetryContext"/>.
///   </para>
///   <para>
///     This retry context combines predictable retry counting with an optional application-level
///     mutual exclusion gate to answer a common question: "should this work actually execute,
///     or is it safe to skip because something else already retried it?"
///   </para>
///   <para>
///     It is designed for scenarios like a classroom test where multiple students hit a 401 at the
///     same time. Only the first student should refresh the token; every other student should stop
///     immediately and retry with the new token.
///   </para>
/// </summary>
public readonly record struct AlveroAsyncRetryContext : IDisposable
{
    /// <summary>
    /// The underlying async retry context providing attempt counting and exception handling.
    /// </summary>
    internal AsyncRetryContext BaseContext { get; }

    /// <summary>
    /// An optional application-level retry lock used to serialize execution.
    /// </summary>
    /// <remarks>
    /// Think of this as the hall monitor. It verifies whether the work should actually happen.
    /// If the retry counter seen before waiting is outdated, the calling loop should skip the work
    /// and immediately retry.
    /// </remarks>
    public AlveroAsyncRetryLock? RetryLock { get; }

    /// <summary>
    /// Constructs a new <see cref="AlveroAsyncRetryContext"/> with the given base context and optional lock.
    /// </summary>
    internal AlveroAsyncRetryContext(AsyncRetryContext baseContext, AlveroAsyncRetryLock? retryLock)
    {
        BaseContext = baseContext;
        RetryLock = retryLock;
    }

	/// <summary>
	/// A lock given in the options wins over the pool's lock; with neither, the context has no lock
	/// and snapshots are -1.
	/// </summary>
	public static AlveroAsyncRetryContext Rent(AlveroAsyncRetryOptions options = default, AlveroAsyncRetryContextPool? pool = null)
	{
		AsyncRetryContext baseContext = AsyncRetryContext.Rent(options.MaxAttempts, pool);
		AlveroAsyncRetryLock? retryLock = options.RetryLock ?? pool?.RetryLock;

		return new(baseContext, retryLock);
	}

	public bool BeginAttempt(out AlveroAsyncRetryAttempt attempt)
	{
		// The snapshot is taken before the base attempt starts so any renewal after this point
		// shows as a higher LastRetry.
		int retryCounterSnapshot = RetryLock?.LastRetry ?? -1;

		bool result = this.BaseContext.BeginAttempt(out uint rawAttempt);
		attempt = new AlveroAsyncRetryAttempt(rawAttempt, retryCounterSnapshot);

		return result;
	}

	/// <summary>
	/// Resets the context to its initial state, clearing any accumulated exceptions and
	/// resetting the attempt counter to zero.
	/// </summary>
	public void Reset() => this.BaseContext.Reset();

	/// <summary>
	/// Aborts the retry operation immediately.
	/// </summary>
	/// <param name="throwException">
	/// If <c>true</c> (default), throws an aggregated <see cref="System.AggregateException"/>
	/// containing all exceptions encountered so far. If <c>false</c>, stays silent.
	/// </param>
	public void Abort(bool throwException = true) => this.BaseContext.Abort(throwException);

	/// <summary>
	/// Gets the maximum number of execution attempts allowed. If <c>null</c>, retries are unlimited.
	/// </summary>
	public uint? MaxAttempts => this.BaseContext.MaxAttempts;

	/// <summary>
	/// Returns the context to its object pool or performs internal cleanup.
	/// </summary>
	public void Dispose() => this.BaseContext.Dispose();
}
