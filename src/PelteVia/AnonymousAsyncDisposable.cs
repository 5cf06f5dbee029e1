/*
 * Wraps a dispose callback so that it runs at most once. DisposeAsync atomically swaps the stored
 * delegate for null. The caller that gets the delegate runs it and records its outcome in a
 * completion source. Any other caller gets that source's ValueTask, so it completes or faults
 * together with the single run. Create returns this once-only wrapper, or, when repeated runs are
 * allowed, the struct that calls its callback every time.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using PelteVia.Threading;

namespace PelteVia;

public sealed class AnonymousAsyncDisposable : IAsyncDisposable
{
    public AnonymousAsyncDisposable(Func<ValueTask> onAsyncDispose)
    {
        _action = Guard.GetNotNull(onAsyncDispose, nameof(onAsyncDispose));
    }

    public static IAsyncDisposable Create(bool allowMultipleExecutions, Func<ValueTask> onAsyncDispose)
    {
        return
            allowMultipleExecutions is false ?
                new AnonymousAsyncDisposable(onAsyncDispose)
              : CreateUnchecked(onAsyncDispose);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static AnonymousUncheckedAsyncDisposable CreateUnchecked(Func<ValueTask> onAsyncDispose)
    {
        return new AnonymousUncheckedAsyncDisposable(onAsyncDispose);
    }

    /// <summary>
    /// Gets value indicating whether this instance was disposed.
    /// </summary>
    public bool Disposed => Interlocked.CompareExchange(ref _action, null, null) is null;

    public ValueTask DisposeAsync()
    {
        // Only one caller can take a non-null delegate here. From this point Disposed reports
        // true, even while the callback is still running.
        var action = Interlocked.Exchange(ref _action, null);
        return
            action is not null ?
                DisposeAsyncOnce(action)
              : _vtcs.ValueTask;
    }

    private async ValueTask DisposeAsyncOnce(Func<ValueTask> action)
    {
        try
        {
            await action().ConfigureAwait(false);
            _vtcs.SetResult();
        }
        catch (Exception e)
        {
            // The exception also goes to the completion source, so concurrent and later callers
            // observe it as well.
            _vtcs.SetException(e);
            // Rethrown so the caller that ran the callback also sees the failure directly.
            throw;
        }
    }

    /// <summary>
    /// A default struct holds no delegate, so disposing NoOp just returns a completed ValueTask.
    /// </summary>
    public static readonly IAsyncDisposable NoOp = default(AnonymousUncheckedAsyncDisposable);
    private Func<ValueTask>? _action;
    private ValueTaskCompletionSource _vtcs = new();
}
