/*
 * Wraps each context rented from the base pool together with this pool's shared retry lock, so
 * every context from one pool coordinates through the same lock.
 */
using PelteVia;
using PelteVia.Resilience;
using PelteVia.Reusability;

namespace ALVERO.Resilience;

public class AlveroAsyncRetryContextPool : AsyncRetryContext.Pool
{
	public new AlveroAsyncRetryContext Acquire() => new(base.Acquire(), this.RetryLock);

	public AlveroAsyncRetryContext Acquire(out AlveroAsyncRetryContext instance)
	{
		this.Acquire(out AsyncRetryContext baseInstance);

		return instance = new AlveroAsyncRetryContext(baseInstance, this.RetryLock);
	}

	public bool TryAcquire(out AlveroAsyncRetryContext instance)
	{
		// On failure the instance is default, so its RetryLock is null and its BaseContext is
		// default.
		if (!base.TryAcquire(out AsyncRetryContext baseInstance).ToVar(out bool couldAcquire))
		{
			instance = default;
			return false;
		}

		instance = new AlveroAsyncRetryContext(baseInstance, this.RetryLock);

		return couldAcquire;
	}

	public required AlveroAsyncRetryLock RetryLock { get; init; }
}
