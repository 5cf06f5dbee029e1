using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace PelteVia.Threading
{
	/// <summary>
	/// A concurrent queue that can be awaited asynchronously.
	/// </summary>
	/// <typeparam name="T">The queue may contain items of type <typeparamref name="T"/>.</typeparam>
	public class AsyncQueue<T> : IAsyncEnumerable<T>, IProducerConsumerCollection<T>, IReadOnlyCollection<T>, IDisposable
	{
		/// <summary>
		/// The semaphore count mirrors the number of queued items; null marks the queue as
		/// disposed.
		/// </summary>
		private SemaphoreSlim? _sem = new(0);
		private readonly ConcurrentQueue<T> _queue = new();

		#region Insert methods
		/// <summary>
		/// Inserts a new value in the <see cref="AsyncQueue{T}"/>.
		/// </summary>
		/// <param name="item">The item to insert.</param>
		/// <exception cref="ObjectDisposedException"><see cref="AsyncQueue{T}"/> has been disposed.</exception>
		public void Enqueue(T item)
		{
			// The semaphore is fetched before enqueuing so that enqueuing after Dispose throws
			// without leaving an item no waiter can be released for.
			var sem = GetSem();
			_queue.Enqueue(item);
			// The release happens after the item is visible, so a woken waiter finds something to
			// dequeue.
			sem.Release();
		}
		#endregion

		#region Retrieval methods
		/// <summary>
		/// If the <see cref="AsyncQueue{T}"/> has at least one item, dequeues the first element,
		/// otherwise awaits it asynchronously.
		/// </summary>
		/// <param name="cancellationToken">The <see cref="CancellationToken"/> related to this operation.</param>
		/// <returns>A tuple containing a <see langword="bool"/> and a value. The <see langword="bool"/> result indicates the dequeuing
		/// success. If <see langword="true"/>, the tuple contains a valid value, otherwise the value is the default for the type.</returns>
		/// <exception cref="OperationCanceledException">Since <see cref="DequeueAsync(CancellationToken)"/>
		/// awaits infinitely, this exception is raised when calling <see cref="Dispose"/> on the instance.
		/// The exception contains the type of this and a custom message, if available.</exception>
		public async ValueTask<(bool wasRetrieved, T result)> TryDequeueAsync(CancellationToken cancellationToken)
		{
			// Quick path: is there something already?
			if (TryDequeue(out T? result))
				return (true, result!);
			// No: wait until something reaches the queue.
			while (TryGetSem() is { } sem)
			{
				await sem.WaitAsync(cancellationToken)
					.ConfigureAwait(false);
				if (_queue.TryDequeue(out result!))
					return (true, result!);
			}
			// Get the requested result:
			bool resOk = _queue.TryDequeue(out result!);
			// After Dispose releases all waiters the queue may be empty, so a false flag with a
			// default value signals that shutdown instead of an item.
			return (resOk, result!);
		}

		/// <summary>
		/// If the <see cref="AsyncQueue{T}"/> has at least one item, dequeues the first element,
		/// otherwise awaits it asynchronously.
		/// </summary>
		/// <param name="cancellationToken">The <see cref="CancellationToken"/> related to this operation.</param>
		/// <returns>The awaited element read from the <see cref="AsyncQueue{T}"/>.</returns>
		/// <exception cref="OperationCanceledException">Since <see cref="DequeueAsync(CancellationToken)"/>
		/// awaits infinitely, this exception is raised when calling <see cref="Dispose"/> on the instance.
		/// The exception contains the type of this and a custom message, if available.</exception>
		public async ValueTask<T> DequeueAsync(CancellationToken cancellationToken)
		{
			// A false flag here only comes from the post-dispose wake-up, hence the
			// OperationCanceledException below.
			var (wasRetrieved, result) = await TryDequeueAsync(cancellationToken)
				.ConfigureAwait(false);
			// 'force' submissions to be calceled:
			if (!wasRetrieved)
				throw new OperationCanceledException($"Annullamento causato dal dispose di {GetType().Name}");
			return result;
		}

		/// <summary>
		/// Tries to dequeue an element without waiting.
		/// </summary>
		/// <param name="result">If available, the first element in the collection.</param>
		/// <returns><see langword="true"/> if the element was dequeued properly.</returns>
		public bool TryDequeue(out T result)
		{
			// Taking an item outside the asynchronous path must also consume one semaphore slot,
			// so the count keeps matching the queue length.
			if (!_queue.TryDequeue(out result!))
				return false;
			// Wait(0) never blocks; if another consumer already took the slot it simply returns
			// false.
			TryGetSem()?.Wait(0);
			return true;
		}

		/// <summary>
		/// Returns an enumerator that iterates through the collection.
		/// </summary>
		/// <returns>An enumerator that can be used to iterate through the collection.</returns>
		public IEnumerator<T> GetEnumerator()
			=> _queue.GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator()
			=> ((IEnumerable)_queue).GetEnumerator();

		/// <summary>
		/// Returns an enumerator that asynchronously iterates through the collection.
		/// </summary>
		/// <param name="cancellationToken">The <see cref="CancellationToken"/> related to this enumeration.</param>
		/// <returns>An asynchronous enumerator that can be used to asynchronously iterate through the collection.</returns>
		public IAsyncEnumerator<T> GetAsyncEnumerator(CancellationToken cancellationToken = default)
			=> new AsyncEnumerator(this, cancellationToken);

		/// <summary>
		/// Asynchronous <see cref="!:IEnumerator&lt;T&gt;"/>. Returns values as they are (eventually) awaited.
		/// </summary>
		private sealed class AsyncEnumerator
			: IAsyncEnumerator<T>
		{
			private readonly AsyncQueue<T> _owner;
			private readonly CancellationToken _cancellationToken;

			public T Current { get; private set; } = default!;

			/// <summary>
			/// Initializes a new instance of the <see cref="AsyncEnumerator"/> class.
			/// </summary>
			/// <param name="owner">The owning <see cref="AsyncQueue{T}"/>'s token.</param>
			/// <param name="cancellationToken">The <see cref="CancellationToken"/> related to this enumeration.</param>
			public AsyncEnumerator(AsyncQueue<T> owner, CancellationToken cancellationToken)
			{
				_owner = owner;
				_cancellationToken = cancellationToken;
			}

			/// <summary>
			/// The enumeration ends only after disposal; while the queue lives it waits for the
			/// next item indefinitely.
			/// </summary>
			public async ValueTask<bool> MoveNextAsync()
			{
				(bool ok, T result) = await _owner.TryDequeueAsync(_cancellationToken)
					.ConfigureAwait(false);
				this.Current = result;
				return ok;
			}

			/// <summary>
			/// The enumerator owns nothing, so disposing it leaves the queue untouched.
			/// </summary>
			public ValueTask DisposeAsync() => ValueTask.CompletedTask;
		}
		#endregion

		#region Utilities
		public void CopyTo(Array array, int index)
			=> ((ICollection)_queue).CopyTo(array, index);

		/// <summary>
		/// Returns the number of elements stored in this collection.
		/// </summary>
		public int Count => _queue.Count;

		public bool IsSynchronized => ((ICollection)_queue).IsSynchronized;

		public object SyncRoot => ((ICollection)_queue).SyncRoot;

		public void CopyTo(T[] array, int index) => _queue.CopyTo(array, index);

		/// <summary>
		/// Returns the items as an array.
		/// </summary>
		/// <returns>The array containing the items.</returns>
		public T[] ToArray() => _queue.ToArray();

		/// <summary>
		/// Adding through this path also releases the semaphore, so waiters are woken for such
		/// items.
		/// </summary>
		public bool TryAdd(T item)
		{
			bool added = ((IProducerConsumerCollection<T>)_queue).TryAdd(item);
			if (added)
				TryGetSem()?.Release();
			return added;
		}

		/// <summary>
		/// Routed through TryDequeue so the semaphore count stays in step.
		/// </summary>
		public bool TryTake(out T item) => TryDequeue(out item);
		#endregion

		#region Cleanup
		/// <summary>
		/// Preserves all awaitals by releasing all of them as canceled.
		/// </summary>
		public void Dispose()
		{
			// Exchange makes disposal happen once even under concurrent calls; later calls see
			// null and do nothing.
			if (Interlocked.Exchange(ref _sem, null) is { } sem)
				using (sem)
					sem.ReleaseAll();
		}
		#endregion

		/// <summary>
		/// A compare-exchange with null for both values is an atomic read of the current semaphore.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private SemaphoreSlim? TryGetSem() => Interlocked.CompareExchange(ref _sem, null, null);

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private SemaphoreSlim GetSem() => TryGetSem() ?? throw new ObjectDisposedException(GetType().Name);
	}
}
