/*
 * A generic completion source tied to a pool: it reports each ValueTask it hands out to its pool
 * helper, and it lets that helper try to return it to the pool once the result has been read.
 * Dispose asks the helper for a manual return, and reusability events from the pool are passed to
 * the same helper.
 */
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Threading.Tasks.Sources;
using PelteVia.Threading.Internals;

namespace PelteVia.Threading;

public class PooledValueTaskCompletionSource<T> : ValueTaskCompletionSource<T>, IPooledValueTaskCompletionSource<T>, Reusability.Specialized.ISupportsReusabilityEvents {
    private PooledVtcsHelper<PooledValueTaskCompletionSource<T>> _poolHelper;
    protected internal PooledValueTaskCompletionSource(Reusability.IReusableObjectPool<PooledValueTaskCompletionSource<T>> pool) {
        _poolHelper = new(pool);
    }

    /// <summary>
    /// The base ValueTask is passed through the helper, so the helper sees every ValueTask created
    /// from this instance.
    /// </summary>
    public override System.Threading.Tasks.ValueTask<T> ValueTask => _poolHelper.ValueTaskCreated(base.ValueTask);
    void IPooledVtcs.Reset() => Reset();

    /// <summary>
    /// The finally block notifies the helper even when GetResult throws for a faulted or canceled
    /// result; the result or exception is read before that.
    /// </summary>
    T IValueTaskSource<T>.GetResult(short token) {
        try { return _helper.GetResult(token); }
        finally { _poolHelper.TryDisposeAfterResult(this); }
    }

    public void Dispose() => _poolHelper.TryManualDispose(this);
    void Reusability.Specialized.ISupportsReusabilityEvents.OnReusabilityEvent(Reusability.IReusableObjectPool pool, Reusability.Events.ReusableObjectEventKind eventKind) => _poolHelper.OnReusabilityEvent(this, pool, eventKind);
}
