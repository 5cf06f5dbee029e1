/*
 * Pairs one value with a Nito AsyncLock so that the value is only reached through a callback run
 * while the lock is held. Each overload takes the lock, either blocking or awaiting, hands the
 * stored value to the callback, and releases the lock when the callback, or the task it returns,
 * finishes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Nito.AsyncEx;

namespace PelteVia.Threading;

public readonly struct AsyncLocked<T>(T instance)
{
    private readonly T _instance = instance;
    /// <summary>
    /// AsyncLock is a class, so copies of this struct share one lock. It is not reentrant, so a
    /// callback that calls Perform on the same wrapper waits forever.
    /// </summary>
    private readonly AsyncLock _lock = new();
    
    public void Perform(Action<T> action, CancellationToken cancellationToken = default)
    {
        using (_lock.Lock(cancellationToken))
        {
            action.Invoke(_instance);
        }
    }
    
    public TOut Perform<TOut>(Func<T, TOut> func, CancellationToken cancellationToken = default)
    {
        using (_lock.Lock(cancellationToken))
        {
            return func.Invoke(_instance);
        }
    }
    
    public async Task PerformAsync(Action<T> action, CancellationToken cancellationToken = default)
    {
        using (await _lock.LockAsync(cancellationToken).ConfigureAwait(false))
        {
            action.Invoke(_instance);
        }
    }
    
    public async Task PerformAsync(Func<T, Task> action, CancellationToken cancellationToken = default)
    {
        using (await _lock.LockAsync(cancellationToken).ConfigureAwait(false))
        {
            await action.Invoke(_instance).ConfigureAwait(false);
        }
    }
    
    public async Task<TOut> PerformAsync<TOut>(Func<T, TOut> func, CancellationToken cancellationToken = default)
    {
        using (await _lock.LockAsync(cancellationToken).ConfigureAwait(false))
        {
            return func.Invoke(_instance);
        }
    }
    
    public async Task<TOut> PerformAsync<TOut>(Func<T, Task<TOut>> func, CancellationToken cancellationToken = default)
    {
        using (await _lock.LockAsync(cancellationToken).ConfigureAwait(false))
        {
            return await func.Invoke(_instance).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Every conversion builds a new lock, so two wrappers made from the same value do not exclude
    /// each other.
    /// </summary>
    public static implicit operator AsyncLocked<T>(T instance) => new AsyncLocked<T>(instance);
}
