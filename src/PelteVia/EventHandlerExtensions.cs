/*
 * Raises an event, then returns one task over every task the handlers registered on the args,
 * combined under the given exception policy. With no subscribers, it waits only on whatever the
 * collection already held.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using PelteVia.Threading;

namespace PelteVia;

[EditorBrowsable(EditorBrowsableState.Never)]
public static class EventHandlerExtensions
{
    public static Task InvokeAsync<TArgs>(this EventHandler<TArgs>? eventHandler, object sender, TArgs e, WhenAllExceptionPolicy exceptionPolicy = WhenAllExceptionPolicy.ThrowSingleOrAggregate) where TArgs : IAsyncEventArgs
    {
        eventHandler?.Invoke(sender, e);
        return e.Tasks.WhenAll(exceptionPolicy);
    }
}
