/*
 * Runs the wrapped callback on every DisposeAsync call, with no guard against repeats, unlike the
 * once-only class. As a struct, it becomes an IAsyncDisposable object only when boxed.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace PelteVia;

public readonly struct AnonymousUncheckedAsyncDisposable : IAsyncDisposable
{
    public AnonymousUncheckedAsyncDisposable(Func<ValueTask> onAsyncDispose)
    {
        _action = Guard.GetNotNull(onAsyncDispose, nameof(onAsyncDispose));
    }

    public ValueTask DisposeAsync() => _action is null ? default : _action();

    private readonly Func<ValueTask>? _action;
}
