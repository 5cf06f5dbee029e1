using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Diagnostics.CodeAnalysis;
using PelteVia.Collections;
using PelteVia.Exceptions;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks.Sources;
using System.ComponentModel;

namespace PelteVia.Threading;

[EditorBrowsable(EditorBrowsableState.Never)]
public static class TaskEnumerableExtensions
{
	/// <summary>
	/// Awaits multiple tasks in parallel and enumerates their results as they complete.
	/// </summary>
	/// <remarks>Gently handles exceptions and operation cancellations. Cancellation checks are performed both after and during the computation.</remarks>
	/// <param name="tasks">The collection of tasks to parallel-await.</param>
	/// <returns>An asynchronously awaitable list of parallel-awaited tasks, with a count.</returns>
	/// <exception cref="ArgumentNullException"><paramref name="tasks"/> is <see langword="null"/>.</exception>
	public static IAsyncCountedEnumerable<Task> ParallelAwait(this IEnumerable<Task> tasks)
		=> InternalParallelAwait(tasks);

	/// <summary>
	/// Awaits multiple tasks in parallel and enumerates their results as they complete.
	/// </summary>
	/// <typeparam name="T">The asynchronous operation's returned value's type.</typeparam>
	/// <remarks>Gently handles exceptions and operation cancellations. Cancellation checks are performed both after and during the computation.</remarks>
	/// <param name="tasks">The collection of tasks to parallel-await.</param>
	/// <returns>An asynchronously awaitable list of parallel-awaited tasks, with a count.</returns>
	/// <exception cref="ArgumentNullException"><paramref name="tasks"/> is <see langword="null"/>.</exception>
	public static IAsyncCountedEnumerable<Task<T>> ParallelAwait<T>(this IEnumerable<Task<T>> tasks)
		=> InternalParallelAwait(tasks);

	/// <summary>
	/// Awaits multiple tasks in parallel and enumerates their results as they complete.
	/// </summary>
	/// <typeparam name="TTask">The asynchronous operations type.</typeparam>
	/// <remarks>Gently handles exceptions and operation cancellations. Cancellation checks are performed both after and during the computation.</remarks>
	/// <param name="tasks">The collection of tasks to parallel-await.</param>
	/// <returns>An asynchronously awaitable list of parallel-awaited tasks, with a count.</returns>
	/// <exception cref="ArgumentNullException"><paramref name="tasks"/> is <see langword="null"/>.</exception>
	private static IAsyncCountedEnumerable<TTask> InternalParallelAwait<TTask>(IEnumerable<TTask> tasks)
		where TTask : Task
	{
		// The set drops duplicate task references, so a task listed twice is yielded once and the
		// count reflects distinct tasks. The source is enumerated here, eagerly, so a null source
		// throws at the call rather than on first iteration.
		var pendingTasks = new HashSet<TTask>(tasks);
		return new AsyncCountedEnumerable<TTask>(pendingTasks.Count, AwaitPendingAsync);

		async IAsyncEnumerable<TTask> AwaitPendingAsync()
		{
			// Await them in parallel:
			while (pendingTasks.Count > 0)
			{
				// WhenAny only ever returns a member of the set it was given, so the cast back to
				// TTask cannot fail.
				var task = (TTask)await Task.WhenAny(pendingTasks)
					.ConfigureAwait(false);
				// Removing the finished task is what guarantees progress: without it WhenAny would
				// return the same completed task forever.
				pendingTasks.Remove(task);
				// The completed task is yielded as-is, not awaited, so a fault or cancellation
				// surfaces only when the caller awaits or inspects it.
				yield return task;
			}
		}
	}

	#region WhenAll
	/// <summary>
	/// Creates a task that will complete when all of the tasks in an enumerable collection have completed.
	/// </summary>
	/// <param name="tasks">The tasks to wait on for completion.</param>
	/// <param name="exceptionPolicy">How to handle a task faulting by an exception.</param>
	/// <returns>A task that represents the completion of all of the tasks in the specified enumerable collection.</returns>
	/// <exception cref="ArgumentNullException"><paramref name="tasks"/> is <see langword="null"/>.</exception>
	public static Task WhenAll(this IEnumerable<Task> tasks, WhenAllExceptionPolicy exceptionPolicy = WhenAllExceptionPolicy.ThrowFirst)
	{
		// A count of -1 means the source is lazy; it is then enumerated by the chosen path rather
		// than here, so a lazy sequence is walked only once before the call returns.
		if (!tasks.TryGetNonEnumeratedCount(out int capacity))
			capacity = -1;
		// Optimise for zero and/or single tasks:
		switch (capacity)
		{
			// No tasks: directly return a previously ran task.
			case 0:
				return Task.CompletedTask;
			// Only one task: any further exceptions are treated the same as a standard completion task exception.
			case 1 when exceptionPolicy == WhenAllExceptionPolicy.ThrowSingleOrAggregate:
				// With exactly one task, the simplified aggregate would throw that single
				// exception unwrapped anyway, so plain Task.WhenAll gives the same observable
				// result more cheaply.
				exceptionPolicy = WhenAllExceptionPolicy.ThrowFirst;
				break;
		}
		switch (exceptionPolicy)
		{
			// Consider exceptions as failures:
			case WhenAllExceptionPolicy.ThrowSingleOrAggregate:
			case WhenAllExceptionPolicy.ThrowStrictAggregate:
				return Impl(tasks, capacity);
			// Ignore any exceptions:
			case WhenAllExceptionPolicy.Suppress:
				// Each task is wrapped so that its failure is discarded; the combined task then
				// always runs to completion.
				return Task.WhenAll(tasks.Select(task => task.IgnoreUnsuccessfulAsync()));
			// Take directly [ handles when capacity is unknown ]:
			case WhenAllExceptionPolicy.ThrowFirst:
			default:
				// Task.WhenAll rethrows only the first exception when awaited; the rest stay
				// inside the returned task's AggregateException.
				return Task.WhenAll(tasks);
		}

		// NOT static
		async Task Impl(IEnumerable<Task> tasks, int capacity)
		{
			// Create the exception list:
			var exceptions = capacity > 0
				? new List<ExceptionDispatchInfo>(capacity)
				: new List<ExceptionDispatchInfo>();
			// Capture and delay all exceptions until the end:
			async Task CaptureExceptionsAsync(Task task)
			{
				try
				{
					await task.ConfigureAwait(false);
				}
				catch (Exception ex)
				{
					// Several wrappers can fault concurrently on different threads, and List is
					// not thread-safe.
					lock (exceptions)
						exceptions.Add(ExceptionDispatchInfo.Capture(ex));
				}
			}
			// Every wrapper swallows its exception, so this await only returns after all tasks
			// have finished, never early on the first failure.
			await Task.WhenAll(tasks.Select(CaptureExceptionsAsync)).ConfigureAwait(false);
			// Handle exceptions:
			if (exceptionPolicy == WhenAllExceptionPolicy.ThrowSingleOrAggregate)
				exceptions.AggregateAndThrowSimplified();
			else if (exceptions.Count > 0)
				exceptions.AggregateAndThrow();
		}
	}

	/// <summary>
	/// Creates a task that will complete when all of the tasks in an enumerable collection have completed.
	/// </summary>
	/// <typeparam name="T">The type of the tasks' result.</typeparam>
	/// <param name="tasks">The tasks to wait on for completion.</param>
	/// <param name="exceptionPolicy">How to handle a task faulting by an exception.</param>
	/// <returns>A task that represents the completion of all of the tasks in the specified enumerable collection.</returns>
	/// <exception cref="ArgumentNullException"><paramref name="tasks"/> is <see langword="null"/>.</exception>
	public static Task<T[]> WhenAll<T>(this IEnumerable<Task<T>> tasks, WhenAllExceptionPolicy exceptionPolicy = WhenAllExceptionPolicy.ThrowFirst)
	{
		if (!tasks.TryGetNonEnumeratedCount(out int capacity))
			capacity = -1;
		// Optimise for zero and/or single tasks:
		switch (capacity)
		{
			// No tasks: directly return an empty array.
			case 0:
				return Task.FromResult(Array.Empty<T>());
			// Only one task: any further exceptions are treated the same as a standard completion task exception.
			case 1 when exceptionPolicy == WhenAllExceptionPolicy.ThrowSingleOrAggregate:
				exceptionPolicy = WhenAllExceptionPolicy.ThrowFirst;
				break;
		}
		switch (exceptionPolicy)
		{
			// Consider exceptions as failures:
			case WhenAllExceptionPolicy.ThrowSingleOrAggregate:
			case WhenAllExceptionPolicy.ThrowStrictAggregate:
				return Impl(tasks, capacity);
			// Suppress any failure:
			case WhenAllExceptionPolicy.Suppress:
				return Task.WhenAll(tasks.Select(task => task.IgnoreUnsuccessfulAsync()));
			// Take directly [ handles when capacity is unknown ]:
			case WhenAllExceptionPolicy.ThrowFirst:
			default:
				return Task.WhenAll(tasks);
		}

		// NOT static
		async Task<T[]> Impl(IEnumerable<Task<T>> tasks, int capacity)
		{
			// Create the exception list:
			var exceptions = capacity > 0
				? new List<ExceptionDispatchInfo>(capacity)
				: new List<ExceptionDispatchInfo>();
			// Capture and delay all exceptions until the end:
			async Task<T> CaptureExceptionsAsync(Task<T> task)
			{
				try
				{
					return await task.ConfigureAwait(false);
				}
				catch (Exception ex)
				{
					lock (exceptions)
						exceptions.Add(ExceptionDispatchInfo.Capture(ex));
					// The slot for a failed task holds default(T); it is never returned because
					// the throw below runs first whenever any task failed.
					return default;
				}
			}
			var values = await Task.WhenAll(tasks.Select(CaptureExceptionsAsync)).ConfigureAwait(false);
			// Handle exceptions:
			if (exceptionPolicy == WhenAllExceptionPolicy.ThrowSingleOrAggregate)
				exceptions.AggregateAndThrowSimplified();
			else if (exceptions.Count > 0)
				exceptions.AggregateAndThrow();
			return values;
		}
	}
	#endregion

	#region WhenAny
	/// <summary>
	/// Creates a task that will complete when any of the tasks in an enumerable collection has completed.
	/// </summary>
	/// <param name="tasks">The tasks to wait on for completion.</param>
	/// <returns>A task that represents the completion of one of the tasks. The result of the task is the task that completed.</returns>
	/// <exception cref="ArgumentNullException"><paramref name="tasks"/> is <see langword="null"/>.</exception>
	public static Task<Task> WhenAny(this IEnumerable<Task> tasks)
		=> Task.WhenAny(tasks ?? throw new ArgumentNullException(nameof(tasks)));

	/// <summary>
	/// Creates a task that will complete when any of the tasks in an enumerable collection has completed.
	/// </summary>
	/// <param name="tasks">The tasks to wait on for completion.</param>
	/// <param name="predicate">The condition that a task to be selected must meet. If this is <see langword="null"/> the first task to complete is selected.</param>
	/// <returns>A task that represents the completion of one of the tasks. The result of the task is the task that completed.</returns>
	/// <exception cref="ArgumentNullException"><paramref name="tasks"/> is <see langword="null"/>.</exception>
	public static Task<Task> WhenAny(this IEnumerable<Task> tasks, Predicate<Task> predicate)
	{
		if (tasks is null) throw new ArgumentNullException(nameof(tasks));
		if (predicate is null) return tasks.WhenAny();
		return InternalWhenAny(tasks, predicate);
	}

	/// <summary>
	/// Creates a task that will complete when any of the tasks in an enumerable collection has completed.
	/// </summary>
	/// <typeparam name="T">The type of the tasks' result.</typeparam>
	/// <param name="tasks">The tasks to wait on for completion.</param>
	/// <returns>A task that represents the completion of one of the tasks. The result of the task is the task that completed.</returns>
	public static Task<Task<T>> WhenAny<T>(this IEnumerable<Task<T>> tasks)
		=> Task.WhenAny(tasks ?? throw new ArgumentNullException(nameof(tasks)));

	/// <summary>
	/// Creates a task that will complete when any of the tasks in an enumerable collection has completed.
	/// </summary>
	/// <typeparam name="T">The type of the tasks' result.</typeparam>
	/// <param name="tasks">The tasks to wait on for completion.</param>
	/// <param name="predicate">The condition that a task to be selected must meet. If this is <see langword="null"/> the first task to complete is selected.</param>
	/// <returns>A task that represents the completion of one of the tasks. The result of the task is the task that completed.</returns>
	/// <exception cref="ArgumentNullException"><paramref name="tasks"/> is <see langword="null"/>.</exception>
	public static Task<Task<T>> WhenAny<T>(this IEnumerable<Task<T>> tasks, Predicate<Task<T>> predicate)
	{
		if (tasks is null) throw new ArgumentNullException(nameof(tasks));
		if (predicate is null) return tasks.WhenAny();
		return InternalWhenAny(tasks, predicate);
	}

	private static async Task<TTask> InternalWhenAny<TTask>(IEnumerable<TTask> tasks, Predicate<TTask> predicate)
		where TTask : Task
	{
		await using var enumerator = InternalParallelAwait(tasks)
			.ConfigureAwait(false)
			.GetAsyncEnumerator();
		// The enumerator is already configured not to capture the context, so MoveNextAsync needs
		// no ConfigureAwait of its own.
		while (await enumerator.MoveNextAsync())
		{
			var task = enumerator.Current;
			// Tasks are tested in completion order, so the earliest finished task satisfying the
			// predicate wins; the rest keep running unobserved.
			if (predicate(task)) return task;
		}
		// When no task satisfies the predicate, or the source is empty, the result is null rather
		// than an exception.
		return default;
	}
	#endregion
}
