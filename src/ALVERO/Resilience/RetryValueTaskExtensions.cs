/*
 * Adapts the base Catch to handlers that take an AlveroAsyncRetryFailedAttempt, rebuilding the
 * attempt's counter snapshot and lock from the Data entries that InvokeAsync set. The overloads
 * without the flag pass false for override.
 */
using PelteVia.Resilience;

using System;
using System.Collections.Generic;

namespace ALVERO.Resilience;

public static class RetryValueTaskExtensions
{
	public static RetryValueTask Catch(this RetryValueTask retryValueTask, bool @override, AlveroAsyncRetryExceptionHandler handler)
		=> retryValueTask.Catch(@override, (exception, attemptNumber) =>
		{
			AlveroAsyncRetryFailedAttempt info = DeserializeAttemptInfo(attemptNumber, exception);

			return handler(info);
		});

	public static RetryValueTask Catch(this RetryValueTask retryValueTask, AlveroAsyncRetryExceptionHandler handler)
		=> retryValueTask.Catch(false, handler);

	public static RetryValueTask<T> Catch<T>(this RetryValueTask<T> retryValueTask, bool @override, AlveroAsyncRetryExceptionHandler handler)
		=> retryValueTask.Catch(@override, (exception, attemptNumber) =>
		{
			AlveroAsyncRetryFailedAttempt info = DeserializeAttemptInfo(attemptNumber, exception);

			return handler(info);
		});

	public static RetryValueTask<T> Catch<T>(this RetryValueTask<T> retryValueTask, AlveroAsyncRetryExceptionHandler handler)
		=> retryValueTask.Catch(false, handler);

	private static AlveroAsyncRetryFailedAttempt DeserializeAttemptInfo(uint attemptNumber, Exception exception)
	{
		// A missing counter entry yields -1, which matches the no-lock snapshot. For example,
		// attempt 2 with an exception tagged with counter 4 gives snapshot 4.
		AlveroAsyncRetryAttempt attempt = new(attemptNumber, (int)(exception.Data[AlveroAsyncRetryContextExtensions.RetryCounterAtStartup] ?? -1));
		AlveroAsyncRetryLock? retryLock = exception.Data[AlveroAsyncRetryContextExtensions.RetryLock] as AlveroAsyncRetryLock;

		// remove misc data we put on the exception.
		if (retryLock is { })
		{
			// The entries are removed only when a lock entry was found, so the exception the
			// handler receives no longer carries these Data keys.
			exception.Data.Remove(AlveroAsyncRetryContextExtensions.RetryCounterAtStartup);
			exception.Data.Remove(AlveroAsyncRetryContextExtensions.RetryLock);
		}

		return new(exception, retryLock, attempt);
	}
}
