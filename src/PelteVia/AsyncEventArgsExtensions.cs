/*
 * Lets event handlers register pending work on async event args. Each overload adds one Task to
 * the args' Tasks collection and returns the same args for chaining. ValueTask forms go through
 * AsTask because the collection holds Task. Function forms are called at once with the args'
 * CancellationToken, and the task they return is registered.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace PelteVia;

[EditorBrowsable(EditorBrowsableState.Never)]
public static class AsyncEventArgsExtensions
{
    public static TArgs RegisterAwaitable<TArgs>(this TArgs eventArgs, Task task) where TArgs : IAsyncEventArgs
    {
        // When the args are a struct, the copy shares the same collection reference, so the task
        // still reaches whoever raised the event.
        eventArgs.Tasks.Add(task);
        return eventArgs;
    }

    public static TArgs RegisterAwaitable<TArgs>(this TArgs eventArgs, ValueTask valueTask) where TArgs : IAsyncEventArgs
    {
        return eventArgs.RegisterAwaitable(valueTask.AsTask());
    }

    public static TArgs RegisterAwaitable<TArgs, T>(this TArgs eventArgs, ValueTask<T> valueTask) where TArgs : IAsyncEventArgs
    {
        return eventArgs.RegisterAwaitable(valueTask.AsTask());
    }

    public static TArgs RegisterAwaitable<TArgs>(this TArgs eventArgs, Func<CancellationToken, Task> taskFunc) where TArgs : IAsyncEventArgs
    {
        return eventArgs.RegisterAwaitable(taskFunc(eventArgs.CancellationToken));
    }

    public static TArgs RegisterAwaitable<TArgs>(this TArgs eventArgs, Func<CancellationToken, ValueTask> taskFunc) where TArgs : IAsyncEventArgs
    {
        return eventArgs.RegisterAwaitable(taskFunc(eventArgs.CancellationToken));
    }

    public static TArgs RegisterAwaitable<TArgs, T>(this TArgs eventArgs, Func<CancellationToken, ValueTask<T>> taskFunc) where TArgs : IAsyncEventArgs
    {
        return eventArgs.RegisterAwaitable<TArgs, T>(taskFunc(eventArgs.CancellationToken));
    }
}
