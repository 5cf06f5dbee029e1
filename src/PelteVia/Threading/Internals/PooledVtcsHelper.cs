#nullable enable

using System.Threading;
using System.Threading.Tasks;
using PelteVia.Reusability;
using PelteVia.Reusability.Events;
using PelteVia.Reusability.Specialized;

namespace PelteVia.Threading.Internals;

/// <summary>
/// Arbitrates between the awaiter reading the result and a manual Dispose, so the source returns to
/// its pool exactly once.
/// </summary>
internal struct PooledVtcsHelper<TVtcs>
	where TVtcs : class, IPooledVtcs
{
	private ReusableObjectState<TVtcs> _reusableState;
	private int _status;

	/// <summary>
	/// The states go None to VtCreated when a ValueTask is handed out, VtCreated to
	/// DisposeRequested on Dispose, and to Disposed once returned.
	/// </summary>
	private const int SNone = 0;
	private const int SVtCreated = 1;
	private const int SDisposeRequested = 2;
	private const int SDisposed = -1;

	public PooledVtcsHelper(IReusableObjectPool<TVtcs> pool)
	{
		_status = SNone;
		_reusableState = new ReusableObjectState<TVtcs>(pool);
	}

	/// <summary>
	/// Da utilizzare nella property viene ritornata <see cref="ValueTask"/>.
	/// </summary>
	public ValueTask ValueTaskCreated(ValueTask vt)
	{
		Interlocked.CompareExchange(ref _status, SVtCreated, comparand: SNone);
		return vt;
	}

	/// <summary>
	/// Da utilizzare nella property viene ritornata <see cref="ValueTask{TResult}"/>.
	/// </summary>
	public ValueTask<T> ValueTaskCreated<T>(ValueTask<T> vt)
	{
		Interlocked.CompareExchange(ref _status, SVtCreated, comparand: SNone);
		return vt;
	}

	/// <summary>
	/// Da richiamare nel set_result dopo l'effettiva chiamata a <see cref="StoredObject.TrySetResult"/>,
	/// che ha effetto sulla referenza al result.
	/// </summary>
	/// <returns><see langword="true"/> se è stato eseguito il rilascio di <paramref name="vtcs"/>, <see langword="false"/> se a fare il rilascio sarà <see cref="TryManualDispose"/>  </returns>
	public bool TryDisposeAfterResult(TVtcs vtcs)
	{
		// A Dispose requested while a ValueTask was outstanding is completed here, after the
		// result has been read.
		if (Interlocked.CompareExchange(ref _status, SDisposed, comparand: SDisposeRequested) == SDisposeRequested)
		{
			_reusableState.UnsetPoolAndReturn(vtcs);
			return true;
		}

		// With no Dispose pending, the source goes back to None so a later Dispose can return it
		// directly.
		Interlocked.CompareExchange(ref _status, SNone, comparand: SVtCreated); // Se ValueTask è ancora settata, deve dire che non è stato richiesto come da busy state.
		return false;
	}

	/// <summary>
	/// Da richiamare al posto di Dispose.
	/// </summary>
	public bool TryManualDispose(TVtcs vtcs)
	{
		// It is cancelled first so any still-pending awaiter completes; this fails harmlessly if a
		// result was already set.
		vtcs.TrySetCanceled(); // Da richiamarsi anche se success per ObjectKeeper.

		// Returned immediately only when no ValueTask is outstanding; otherwise the return is
		// deferred to TryDisposeAfterResult.
		if (Interlocked.CompareExchange(ref _status, SDisposed, comparand: SNone) == SNone)
		{
			_reusableState.UnsetPoolAndReturn(vtcs);
			return true;
		}

		Interlocked.CompareExchange(ref _status, SDisposeRequested, comparand: SVtCreated); // Se ValueTask è ancora settata, deve dire che non è stato richiesto come da busy state.
		return false;
	}

	public void OnReusabilityEvent(TVtcs vtcs, IReusableObjectPool pool, ReusableObjectEventKind eventKind)
	{
		_reusableState.OnReusabilityEvent(vtcs, pool, eventKind);

		switch (eventKind)
		{
			// On returning to the pool, both the state and the source are cleared for the next
			// rental.
			case ReusableObjectEventKind.Returning:
				Interlocked.Exchange(ref _status, SNone);
				vtcs.Reset();
				break;
			// A dropped instance is cancelled so nothing waits on it forever.
			case ReusableObjectEventKind.Dropped:
				vtcs.TrySetCanceled();
				break;
		}
	}
}
