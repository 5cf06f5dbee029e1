using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace PelteVia.Collections;

/// <summary>
/// Provides a set of static methods for <see cref="AsyncCountedEnumerable{T}"/> class.
/// </summary>
public static class AsyncCountedEnumerable
{
    /// <summary>
    /// Gets an empty async countable enumerable.
    /// </summary>
    /// <typeparam name="T">The type of the elements.</typeparam>
    /// <returns>An empty <see cref="AsyncCountedEnumerable{T}"/> with Count property equals to 0.</returns>
    public static AsyncCountedEnumerable<T> Empty<T>()
    {
        // Lazily created singleton; two racing callers may each create one, and the last written
        // wins.
        if (AsyncCountedEnumerable<T>.Empty is not null && Interlocked.CompareExchange(ref AsyncCountedEnumerable<T>.Empty, null, null) is { } e) return e;

        var result = new AsyncCountedEnumerable<T>(0, System.Linq.AsyncEnumerable.Empty<T>);
        Interlocked.Exchange(ref AsyncCountedEnumerable<T>.Empty, result);
        return result;
    }

    /// <summary>
    /// Weak keys let a tracked source and its counted wrapper be collected once the source is
    /// unreachable.
    /// </summary>
    private static readonly ConditionalWeakTable<object, object> __countedEnumerables = new();

    internal static IAsyncCountedEnumerable<T> GetTrackedOrCreate<T>(IAsyncCountableEnumerable<T> source, long count)
    {
        // The cached wrapper is reused only if its count equals the new one; otherwise it is
        // replaced.
        if (__countedEnumerables.TryGetValue(source, out var cacheObj) && cacheObj is IAsyncCountedEnumerable<T> { } cachedEnum && cachedEnum.Count == count)
        {
            return cachedEnum;
        }

        var result = new AsyncCountedEnumerable<T>(count, source);
        __countedEnumerables.AddOrUpdate(source, result);
        return result;
    }
}

/// <summary>
/// Represents an enumerable async collection that can calculate the number of elements.
/// </summary>
/// <typeparam name="T">The type of the elements.</typeparam>
public class AsyncCountedEnumerable<T> : IAsyncCountedEnumerable<T>
{
    private readonly IAsyncEnumerable<T> _baseEnumerable;

    /// <summary>
    /// Shared per T and filled in only by AsyncCountedEnumerable.Empty.
    /// </summary>
    internal static AsyncCountedEnumerable<T>? Empty;

    /// <summary>
    /// Initializes a new instance of the <see cref="AsyncCountedEnumerable{T}"/> class from the specified base enumerable.
    /// </summary>
    /// <param name="count">The count of enumerable's elements.</param>
    /// <param name="baseEnumerable">The base <see cref="IAsyncEnumerable{T}"/> to rest on.</param>
    public AsyncCountedEnumerable(long count, IAsyncEnumerable<T> baseEnumerable)
    {
        // No null check here, unlike AsyncCountableEnumerable.
        _baseEnumerable = baseEnumerable;
        Count = count;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="AsyncCountedEnumerable{T}"/> class from the specified enumerable generator.
    /// </summary>
    /// <param name="count">The count of enumerable's elements.</param>
    /// <param name="generator">The enumerable generator.</param>
    public AsyncCountedEnumerable(long count, Func<IAsyncEnumerable<T>> generator) : this(count, generator())
    {
    }

    /// <summary>
    /// Gets the count of the elements of the enumerable (already calculated).
    /// </summary>
    public long Count { get; }

    /// <summary>
    /// Counts the current enumerable (already calculated).
    /// </summary>
    /// <param name="cancellationToken">A <see cref="CancellationToken"/> to abort the async-await operations.</param>
    /// <returns>The count of the elements</returns>
    [Obsolete("Il valore è già calcolato. Utilizzare la proprietà Count per accedervi.")]
    public ValueTask<long> CountAsync(CancellationToken cancellationToken = default)
    {
        // Returns the stored count without enumerating.
        return new(Count);
    }

    public IAsyncEnumerator<T> GetAsyncEnumerator(CancellationToken cancellationToken)
    {
        return _baseEnumerable.GetAsyncEnumerator(cancellationToken);
    }

    /// <summary>
    /// Already counted, so the instance is returned as it is.
    /// </summary>
    ValueTask<IAsyncCountedEnumerable<T>> IAsyncCountableEnumerable<T>.ToAsyncCountedEnumerable(CancellationToken _)
    {
        return new(this);
    }
}
