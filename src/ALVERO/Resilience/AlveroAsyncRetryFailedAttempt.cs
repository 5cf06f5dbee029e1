/*
 * Packs the exception, the lock and the attempt that are handed to retry handlers.
 */
using System;

namespace ALVERO.Resilience;

public readonly record struct AlveroAsyncRetryFailedAttempt(Exception Exception, AlveroAsyncRetryLock? RetryLock, in AlveroAsyncRetryAttempt Attempt)
{
	/// <summary>
	/// True when another caller incremented the lock after this attempt began. A null lock makes
	/// the lifted comparison false.
	/// </summary>
	public bool ShouldRetryImplicitly => Attempt.RetryCounterSnapshot < RetryLock?.LastRetry;

	public static implicit operator AlveroAsyncRetryAttempt(in AlveroAsyncRetryFailedAttempt failedAttempt) => failedAttempt.Attempt;

	public static implicit operator Exception(in AlveroAsyncRetryFailedAttempt failedAttempt) => failedAttempt.Exception;
}
