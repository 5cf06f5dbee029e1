/*
 * Collects async disposables in a list that keeps the newest registration first, then disposes
 * them all through DisposeAllAsync. The Add overloads take an IAsyncDisposable as it is, wrap an
 * IDisposable through ToAsyncDisposable, or turn any item into one with a cast or a callback. A
 * null item or a null result registers nothing. Each Add returns the item it was given, so an
 * object can be created and registered in one expression. The static overloads dispose a given
 * array the same way, without building a collection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using PelteVia.Threading;

namespace PelteVia;

public readonly struct AsyncDisposables : IEnumerable<IAsyncDisposable>
{
    /// <summary>
    /// The struct holds only a list reference, so copies of one instance share the same list and
    /// the same registrations.
    /// </summary>
    public AsyncDisposables(DisposeAllAsyncHints hints)
    {
        _items = new();
        _hints = hints;
    }

    /// <summary>
    /// Unlike default(AsyncDisposables), which leaves the list null, this constructor creates the
    /// list, with no hints set.
    /// </summary>
    public AsyncDisposables()
        : this(DisposeAllAsyncHints.None)
    {
    }

    public AsyncDisposables(bool parallelDispose, WhenAllExceptionPolicy exceptionPolicy = WhenAllExceptionPolicy.ThrowSingleOrAggregate)
    {
        DisposeAllAsyncHints hints = DisposeAllAsyncHints.None;
        hints.FromParameters(parallelDispose, exceptionPolicy);
        _items = new();
        _hints = hints;
    }

    public T Add<T>(T asyncDisposableItem) where T : IAsyncDisposable
    {
        if (asyncDisposableItem is not null)
        {
            // Inserting at index 0 keeps the newest item first. A null item is skipped but still
            // returned.
            _items.Insert(0, asyncDisposableItem);
        }

        return asyncDisposableItem;
    }

    public T Add<T>(T disposableItem, bool useTaskRun, out IAsyncDisposable? registeredAsyncDisposable)
        where T : IDisposable
    {
        // The item is wrapped only when it is non-null. The out value is the wrapper actually
        // stored, and that is what Remove needs later.
        registeredAsyncDisposable = disposableItem is not null ? disposableItem.ToAsyncDisposable(useTaskRun) : null;

        if (registeredAsyncDisposable is not null)
        {
            _items.Insert(0, registeredAsyncDisposable);
        }

        return disposableItem;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public T Add<T>(T disposableItem, bool useTaskRun) where T : IDisposable
    {
        return Add(disposableItem, useTaskRun, out  _);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public T AddDisposable<T>(T disposableItem, bool useTaskRun, out IAsyncDisposable? registeredAsyncDisposable) where T : IDisposable
    {
        return Add(disposableItem, useTaskRun, out registeredAsyncDisposable);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public T AddDisposable<T>(T disposableItem, out IAsyncDisposable? registeredAsyncDisposable, bool useTaskRun = false) where T : IDisposable
    {
        return Add(disposableItem, useTaskRun, out registeredAsyncDisposable);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public T AddDisposable<T>(T disposableItem, bool useTaskRun = false) where T : IDisposable
    {
        return Add(disposableItem, useTaskRun);
    }

    public T Add<T>(T item, Func<T, IAsyncDisposable?> asyncDisposableCast, out IAsyncDisposable? registeredAsyncDisposable)
    {
        // The cast decides whether anything is registered. For example, x => x as IAsyncDisposable
        // registers nothing for an item that isn't one, because it yields null. The item is passed
        // to the cast even when it is null.
        registeredAsyncDisposable = asyncDisposableCast(item);

        if (registeredAsyncDisposable is not null)
        {
            _items.Insert(0, registeredAsyncDisposable);
        }

        return item;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public T Add<T>(T item, Func<T, IAsyncDisposable?> asyncDisposableCast)
    {
        return Add(item, asyncDisposableCast, out _);
    }

    public T Add<T>(T item, Func<T, ValueTask> onAsyncDispose, out IAsyncDisposable? registeredAsyncDisposable, bool allowMultipleExecutions = false)
    {
        // The lambda captures the item, so the callback receives it at dispose time. With
        // allowMultipleExecutions false, the callback is guarded to run once; with true, each
        // dispose of the stored wrapper calls it again.
        registeredAsyncDisposable = item is null ? null : AnonymousAsyncDisposable.Create(allowMultipleExecutions, () => onAsyncDispose(item));

        if (registeredAsyncDisposable is not null)
        {
            _items.Insert(0, registeredAsyncDisposable);
        }

        return item;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public T Add<T>(T item, Func<T, ValueTask> onAsyncDispose, bool allowMultipleExecutions = false)
    {
        return Add(item, onAsyncDispose, out _, allowMultipleExecutions);
    }

    /// <summary>
    /// Matches by the list's equality on the stored objects. For items added as IDisposable or
    /// through a callback, pass the registeredAsyncDisposable returned by Add, not the original
    /// item.
    /// </summary>
    public bool Remove(IAsyncDisposable item)
    {
        return _items.Remove(item);
    }

    /// <summary>
    /// The given hints replace the stored ones for this call only.
    /// </summary>
    public LibValueTask DisposeAsync(DisposeAllAsyncHints hints) => _items.DisposeAllAsync(hints).AsLibAwaitable();
    public LibValueTask DisposeAsync() => _items.DisposeAllAsync(_hints).AsLibAwaitable();
    
    public LibValueTask DisposeAsync(bool parallelDispose, WhenAllExceptionPolicy exceptionPolicy = WhenAllExceptionPolicy.ThrowSingleOrAggregate)
    {
        return _items.DisposeAllAsync(parallelDispose, exceptionPolicy).AsLibAwaitable();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public IEnumerator<IAsyncDisposable> GetEnumerator()
    {
        return _items.GetEnumerator();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static ValueTask DisposeAllAsync(DisposeAllAsyncHints hints, params IAsyncDisposable[] asyncDisposables)
    {
        return asyncDisposables.DisposeAllAsync(hints);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static ValueTask DisposeAllAsync(bool parallelDispose, WhenAllExceptionPolicy exceptionPolicy, params IAsyncDisposable[] asyncDisposables)
    {
        return asyncDisposables.DisposeAllAsync(parallelDispose, exceptionPolicy);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static ValueTask DisposeAllAsync(bool parallelDispose, params IAsyncDisposable[] asyncDisposables)
    {
        return asyncDisposables.DisposeAllAsync(parallelDispose, WhenAllExceptionPolicy.ThrowSingleOrAggregate);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static ValueTask DisposeAllAsync(WhenAllExceptionPolicy exceptionPolicy, params IAsyncDisposable[] asyncDisposables)
    {
        // Without a parallel flag, async items are disposed with parallelDispose set to false.
        return asyncDisposables.DisposeAllAsync(false, exceptionPolicy);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static ValueTask DisposeAllAsync(params IAsyncDisposable[] asyncDisposables)
    {
        return asyncDisposables.DisposeAllAsync(false, WhenAllExceptionPolicy.ThrowSingleOrAggregate);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static ValueTask DisposeAllAsync(DisposeAllAsyncHints hints, params IDisposable[] disposables)
    {
        return disposables.DisposeAllAsync(hints);
    }
    
    public static ValueTask DisposeAllAsync(bool parallelDispose, WhenAllExceptionPolicy exceptionPolicy, params IDisposable[] disposables)
    {
        return disposables.DisposeAllAsync(parallelDispose, exceptionPolicy);
    }
        
    public static ValueTask DisposeAllAsync(bool parallelDispose, params IDisposable[] disposables)
    {
        return disposables.DisposeAllAsync(parallelDispose, WhenAllExceptionPolicy.ThrowSingleOrAggregate);
    }
       
    /// <summary>
    /// The IDisposable overloads without a parallel flag pass true, while the matching
    /// IAsyncDisposable overloads pass false.
    /// </summary>
    public static ValueTask DisposeAllAsync(WhenAllExceptionPolicy exceptionPolicy, params IDisposable[] disposables)
    {
        return disposables.DisposeAllAsync(true, exceptionPolicy);
    }
        
    public static ValueTask DisposeAllAsync(params IDisposable[] disposables)
    {
        return disposables.DisposeAllAsync(true, WhenAllExceptionPolicy.ThrowSingleOrAggregate);
    }

    /// <summary>
    /// Newest-first store, shared by every copy of the struct.
    /// </summary>
    private readonly List<IAsyncDisposable> _items;
    private readonly DisposeAllAsyncHints _hints;
}
