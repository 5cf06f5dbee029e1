using Nito.AsyncEx;

using System.Linq;
using System.Threading;

namespace ALVERO.Resilience;

/// <summary>
/// An application-level retry gate that uses Nito.AsyncLock to ensure only one task
/// can execute a piece of work at a time.
///
/// Think of it as a classroom test hall monitor:
/// - A shared token has expired (401 / session invalid)
/// - Multiple students try to fetch a new token at the same time
/// - Only the first student should refresh it
/// - Everyone else should wait, then retry using the fresh token
///
/// This type acts as the clipboard where the hall monitor records whether the renewal
/// already happened. The default runtime behavior is that only the first retroactive
/// runner acquires this lock and proceeds.
/// </summary>
public sealed class AlveroAsyncRetryLock
{
	/// <summary>
	/// Only ever increases, through IncrementRetries; snapshots are compared against it with "less
	/// than".
	/// </summary>
	private int _lastRetry;

	/// <summary>
	/// The last observed retry counter value from <see cref="AlveroAsyncRetryContext"/>.
	/// If a task sees this value change after waiting to acquire the lock, it knows
	/// another task already did the critical work and it should skip immediately.
	/// </summary>
	internal int LastRetry => Interlocked.CompareExchange(ref _lastRetry, 0, 0);

	internal void IncrementRetries() => Interlocked.Increment(ref _lastRetry);

	/// <summary>
	/// Gets the underlying Nito.AsyncLock instance used for mutual exclusion.
	/// </summary>
	internal AsyncLock AsyncLock { get; } = new();
}
