/*
 * Declares async delegate shapes and adapts synchronous actions to the ValueTask-returning ones.
 * The adapters run the action at once on the caller's thread and return an already completed task.
 * An exception from the action is thrown straight out of the delegate call, not stored in the
 * task.
 */
using PelteVia.Threading;

namespace PelteVia.Async.Linq;

public delegate LibValueTask<TResult> AsyncFunc<in T, TResult>(T arg);

public delegate LibValueTask<TResult> AsyncFunc<in T1, in T2, TResult>(T1 arg1, T2 arg2);

public delegate ValueTask AsyncAction<in T1, in T2>(T1 arg1, T2 arg2);

public delegate ValueTask AsyncAction<in T1, in T2, in T3>(T1 arg1, T2 arg2, T3 arg3);

public static class AsyncDelegateExtensions
{
    /// <summary>
    /// Runs the synchronous action and hands back a completed task.
    /// </summary>
    public static AsyncAction<T1, T2> ToAsyncAction<T1, T2>(this Action<T1, T2> action)
        => (arg1, arg2) =>
        {
            action(arg1, arg2);
            return ValueTask.CompletedTask;
        };

    /// <inheritdoc cref="ToAsyncAction{T1, T2}"/>
    public static AsyncAction<T1, T2, T3> ToAsyncAction<T1, T2, T3>(this Action<T1, T2, T3> action)
        => (arg1, arg2, arg3) =>
        {
            action(arg1, arg2, arg3);
            return ValueTask.CompletedTask;
        };
}
