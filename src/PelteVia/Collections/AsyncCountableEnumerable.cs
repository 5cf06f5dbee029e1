using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PelteVia.Collections;

/// <summary>
/// Represents an enumerable async collection that can calculate the number of elements.
/// </summary>
/// <typeparam name="T">The type of the elements.</typeparam>
public class AsyncCountableEnumerable<T> : IAsyncCountableEnumerable<T>
{
    private readonly IAsyncEnumerable<T> _baseEnumerable;

    /// <summary>
    /// Holds the count state: the CountDelegate before counting, null while one caller claims it,
    /// the counting Task while it runs, then the counted result.
    /// </summary>
    private object? _cacheData;

    /// <summary>
    /// Initializes a new instance of the <see cref="AsyncCountableEnumerable{T}"/> class from the specified base enumerable and counting delegate.
    /// </summary>
    /// <param name="onCount">The counting delegate (used to avoid unnecessary allocations).</param>
    /// <param name="baseEnumerable">The base <see cref="IAsyncEnumerable{T}"/> to rest on.</param>
    public AsyncCountableEnumerable(CountDelegate onCount, IAsyncEnumerable<T> baseEnumerable)
    {
        _baseEnumerable = Guard.GetNotNull(baseEnumerable);
        // Storing the delegate in the cache field avoids a separate field and an extra state
        // object.
        _cacheData = Guard.GetNotNull(onCount);
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="AsyncCountableEnumerable{T}"/> class from the specified enumerable generator and counting delegate.
    /// </summary>
    /// <param name="onCount">The counting delegate (used to avoid unnecessary allocations).</param>
    /// <param name="generator">The enumerable generator.</param>
    public AsyncCountableEnumerable(CountDelegate onCount, Func<IAsyncEnumerable<T>> generator) : this(onCount, generator())
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="AsyncCountableEnumerable{T}"/> class from the specified base enumerable and counting function.
    /// </summary>
    /// <param name="onCount">The counting function.</param>
    /// <param name="baseEnumerable">The base <see cref="IAsyncEnumerable{T}"/> to rest on.</param>
    public AsyncCountableEnumerable(Func<CancellationToken, ValueTask<long>> onCount, IAsyncEnumerable<T> baseEnumerable) : this((_, ct) => onCount(ct), baseEnumerable)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="AsyncCountableEnumerable{T}"/> class from the specified enumerable generator and counting function.
    /// </summary>
    /// <param name="onCount">The counting function.</param>
    /// <param name="generator">The enumerable generator.</param>
    public AsyncCountableEnumerable(Func<CancellationToken, ValueTask<long>> onCount, Func<IAsyncEnumerable<T>> generator) : this(onCount, generator())
    {
    }

    /// <summary>
    /// Returns the current instance of the enumerable as a <see cref="IAsyncCountedEnumerable{T}"/>.
    /// <br/>Note that changing the enumerable after counting elements may cause an inconsistent state or an unexpected exception.
    /// <br/>This method will cache the result, if not called multiple times will be re-calculated.
    /// </summary>
    /// <param name="cancellationToken">A <see cref="CancellationToken"/> to abort the async-await operations.</param>
    /// <returns>A new instance of <see cref="IAsyncCountedEnumerable{T}"/> representing the current instance (Count property already setted).</returns>
    public async ValueTask<IAsyncCountedEnumerable<T>> ToAsyncCountedEnumerable(CancellationToken cancellationToken = default)
    {
        // Loops until the cache holds a final result; every other state leads to a re-read.
        while (true)
        {
            // An atomic read of the current state.
            var cache = Interlocked.CompareExchange(ref _cacheData, null, null);

            switch (cache)
            {
                case AsyncCountedEnumerable<T> { } cacheResult:
                    return cacheResult;
                // Another caller is counting; wait for it and then re-read, which normally yields
                // the cached result.
                case not null when cache is Task cacheTask:
                    await cacheTask.ConfigureAwait(false);
                    continue;
                case CountDelegate act:
                {
                    // Claims the delegate by swapping it for null; if another caller won the swap,
                    // re-read instead.
                    if (Interlocked.CompareExchange(ref _cacheData, null, act) is not CountDelegate) continue;

                    // Only the claiming caller runs the count, using its own cancellation token.
                    Task<long> countAction;
                    try { countAction = act(_baseEnumerable, cancellationToken).AsTask(); }
                    catch (Exception ex) { countAction = Task.FromException<long>(ex); }
                    // Publishes the task so concurrent callers wait on it instead of counting
                    // again.
                    Interlocked.Exchange(ref _cacheData, countAction);
                    // If counting throws or is cancelled, the cache keeps the faulted Task and
                    // later callers rethrow its exception.
                    var count = await countAction.ConfigureAwait(false);
                    
                    var result = new AsyncCountedEnumerable<T>(count, this);
                    // From here on, every call returns the same counted instance.
                    Interlocked.Exchange(ref _cacheData, result);
                    
                    return result;
                }
                case null:
                    // Null means another caller has claimed the delegate but not yet published its
                    // task; spin until it does.
                    continue;
                default:
                    throw new NotSupportedException($"{GetType()}.{nameof(ToAsyncCountedEnumerable)}: invalid cache state ({cache})");
            }
        }
    }

    /// <summary>
    /// Counts the current enumerable, equivalent to calling <see cref="ToAsyncCountedEnumerable(CancellationToken)"/> and getting the <see cref="IAsyncCountedEnumerable{T}.Count"/> value.
    /// </summary>
    /// <param name="cancellationToken">A <see cref="CancellationToken"/> to abort the async-await operations.</param>
    /// <returns>The count of the elements</returns>
    public async ValueTask<long> CountAsync(CancellationToken cancellationToken = default)
    {
        // The first call counts; later calls reuse the cached result.
        return (await ToAsyncCountedEnumerable(cancellationToken).ConfigureAwait(false)).Count;
    }
    
    public IAsyncEnumerator<T> GetAsyncEnumerator(CancellationToken cancellationToken)
    {
        // Enumeration always goes to the base sequence and does not use or change the cached
        // count.
        return _baseEnumerable.GetAsyncEnumerator(cancellationToken);
    }

    /// <summary>
    /// Represents the internal count function calculated only when needed.
    /// </summary>
    /// <param name="items">The <see cref="IAsyncCountableEnumerable{T}"/> to count. This may be used when implementing extension methods.</param>
    /// <param name="cancellationToken">A <see cref="CancellationToken"/> to abort the async-await operations</param>
    /// <returns>The count of the elements.</returns>
    public delegate ValueTask<long> CountDelegate(IAsyncEnumerable<T> items, CancellationToken cancellationToken);
}
