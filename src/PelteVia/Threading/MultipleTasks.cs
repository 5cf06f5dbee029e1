/*
 * Wraps the task-sequence helpers of TaskEnumerableExtensions in static methods that take their
 * tasks as a params array, so callers can list tasks inline. Each method only forwards the array
 * to the matching extension, which does all the work; the policy or predicate comes first because
 * a params parameter must be last. A null array reaches the extension unchanged, so that
 * extension's own null handling applies.
 */
using PelteVia.Collections;
using System.Diagnostics.CodeAnalysis;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using PelteVia.Exceptions;
using PelteVia.Threading;

namespace PelteVia.Threading
{
	/// <summary>
	/// With an empty array, WhenAll returns an already completed task (an empty result array for
	/// the typed overload) and ParallelAwait yields nothing, while WhenAny with a non-null
	/// predicate completes with null when no task matches.
	/// </summary>
	public static class MultipleTasks
	{

		///<inheritdoc cref="TaskEnumerableExtensions.ParallelAwait(IEnumerable{Task})"/>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static IAsyncEnumerable<Task> ParallelAwait(params Task[] tasks)
			=> tasks.ParallelAwait();

		///<inheritdoc cref="TaskEnumerableExtensions.ParallelAwait{T}(IEnumerable{Task{T}})"/>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static IAsyncEnumerable<Task<T>> ParallelAwait<T>(params Task<T>[] tasks)
			=> tasks.ParallelAwait();

		///<inheritdoc cref="TaskEnumerableExtensions.WhenAny(IEnumerable{Task}, Predicate{Task})"/>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Task<Task> WhenAny(Predicate<Task> predicate, params Task[] tasks)
			=> tasks.WhenAny(predicate);

		///<inheritdoc cref="TaskEnumerableExtensions.WhenAny{T}(IEnumerable{Task{T}}, Predicate{Task{T}})"/>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Task<Task<T>> WhenAny<T>(Predicate<Task<T>> predicate, params Task<T>[] tasks)
			=> tasks.WhenAny(predicate);

		///<inheritdoc cref="TaskEnumerableExtensions.WhenAll(IEnumerable{Task}, WhenAllExceptionPolicy)"/>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Task WhenAll(WhenAllExceptionPolicy exceptionPolicy, params Task[] tasks)
			=> tasks.WhenAll(exceptionPolicy);

		///<inheritdoc cref="TaskEnumerableExtensions.WhenAll{T}(IEnumerable{Task{T}}, WhenAllExceptionPolicy)"/>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Task<T[]> WhenAll<T>(WhenAllExceptionPolicy exceptionPolicy, params Task<T>[] tasks)
			=> tasks.WhenAll(exceptionPolicy);
	}
}
