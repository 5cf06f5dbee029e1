/*
 * Lets a pool own a completion source and decide when to take it back. Handing out ValueTask marks
 * it as in use. Either GetResult or Dispose then returns it to the pool, whichever the helper
 * finds comes last, and pool events are routed to that helper.
 */
#nullable enable

using PelteVia.Reusability;
using PelteVia.Reusability.Events;
using PelteVia.Reusability.Specialized;
using System.Threading.Tasks;
using System.Threading.Tasks.Sources;
using JetBrains.Annotations;

namespace PelteVia.Threading.Internals;

[PublicAPI]
public class PooledValueTaskCompletionSource
	: ValueTaskCompletionSource, IPooledValueTaskCompletionSource
{
	private PooledVtcsHelper<PooledValueTaskCompletionSource> _poolHelper;

	protected internal PooledValueTaskCompletionSource(IReusableObjectPool<PooledValueTaskCompletionSource> pool)
	{
		_poolHelper = new PooledVtcsHelper<PooledValueTaskCompletionSource>(pool);
	}

	public override ValueTask ValueTask => _poolHelper.ValueTaskCreated(base.ValueTask);

	void IPooledVtcs.Reset() => Reset();

	void IValueTaskSource.GetResult(short token)
	{
		try
		{
			_helper.GetResult(token);
		}
		finally
		{
			// Runs in finally so the pool hand-off happens even when GetResult rethrows; after it
			// this instance may already be back in the pool.
			_poolHelper.TryDisposeAfterResult(this);
		}
	}

	public void Dispose()
	{
		_poolHelper.TryManualDispose(this);
	}

	void ISupportsReusabilityEvents.OnReusabilityEvent(IReusableObjectPool pool, ReusableObjectEventKind eventKind)
	{
		_poolHelper.OnReusabilityEvent(this, pool, eventKind);
	}
}
