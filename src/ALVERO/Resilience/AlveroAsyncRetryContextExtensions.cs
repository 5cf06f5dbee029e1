/*
 * Runs an action under the base retry loop and reads the lock counter again at each attempt. When
 * an attempt fails, the exception's Data is tagged with that counter and the lock, so the Catch
 * handlers in RetryValueTaskExtensions can rebuild the failed attempt.
 */
using PelteVia.Resilience;
using PelteVia.Threading;

using System;
using System.Threading.Tasks;

namespace ALVERO.Resilience;

public static class AlveroAsyncRetryContextExtensions
{
	internal const string RetryCounterAtStartup = "$retryCounter";
	internal const string RetryLock = "$retryLock";
	
	public static RetryValueTask InvokeAsync(this AlveroAsyncRetryContext retryContext, AlveroAsyncRetryAction action) => new RetryValueTask(retryContext.BaseContext, async (a, attempt) =>
	{
		int? retryCounter = retryContext.RetryLock?.LastRetry;

		try
		{
			await action(retryContext, new(attempt, retryCounter ?? -1)).ConfigureAwait(false);
		}
		catch (Exception exception) when (retryCounter is { })
		{
			// Tagging happens only when a lock exists. Without a lock the exception passes through
			// unchanged, and the handler later sees snapshot -1 and no lock.
			exception.Data[RetryCounterAtStartup] = retryCounter;
			exception.Data[RetryLock] = retryContext.RetryLock;

			throw;
		}
	});

	public static RetryValueTask<T> InvokeAsync<T>(this AlveroAsyncRetryContext retryContext, AlveroAsyncRetryFunc<T> action) => new RetryValueTask<T>(retryContext.BaseContext, async (a, attempt) =>
	{
		int? retryCounter = retryContext.RetryLock?.LastRetry;

		try
		{
			return await action(retryContext, new(attempt, retryCounter ?? -1)).ConfigureAwait(false);
		}
		catch (Exception exception) when (retryCounter is { })
		{
			exception.Data[RetryCounterAtStartup] = retryCounter;
			exception.Data[RetryLock] = retryContext.RetryLock;

			throw;
		}
	});
}
