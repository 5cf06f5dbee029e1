/*
 * Waits for a retry lock, then reports whether another caller's refresh landed after the given
 * attempt began.
 */
using PelteVia.Threading;

using System;
using System.Threading;

namespace ALVERO.Resilience;

public static class AlveroRetryLockExtensions
{
	public static async LibValueTask<AlveroAsyncRetryLockSection> LockAsync(this AlveroAsyncRetryLock retryLock, AlveroAsyncRetryAttempt currentAttempt, CancellationToken cancellationToken = default)
	{
		if (retryLock is null)
			return default;

		IDisposable asyncLockSection = await retryLock.AsyncLock.LockAsync(cancellationToken);

		// Determine if we should retry after waiting to acquire the lock.
		bool shouldRetry = currentAttempt.RetryCounterSnapshot < retryLock.LastRetry;

		// The section holds the lock until it is disposed. For example, with snapshot 2 and the
		// counter now at 3, ShouldRetry is true.
		return new AlveroAsyncRetryLockSection(retryLock, asyncLockSection, shouldRetry);
	}
}
