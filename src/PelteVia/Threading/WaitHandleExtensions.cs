using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace PelteVia.Threading;

[EditorBrowsable(EditorBrowsableState.Never)]
public static class WaitHandleExtensions
{
    /// <summary>
    /// Completes when the handle is signaled; a timeout faults the task with an
    /// OperationCanceledException wrapping a TimeoutException, not with a TimeoutException itself.
    /// </summary>
    public static ValueTask WaitOneAsync(this WaitHandle waitHandle, TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return ValueTaskCompletionSource.FromCanceled(cancellationToken);
        }

        // A zero timeout only polls the handle once and cancels if it is not already signaled.
        if (timeout == TimeSpan.Zero) // no chance in getting signaled later
        {
            return waitHandle.WaitOne(0) ? default : ValueTaskCompletionSource.FromCanceled(ETimeoutCancellation);
        }

        // normally it will return Rent, but if WaitHandle overrides Acquire/Rent, it will be called:
        IPooledValueTaskCompletionSource vtcs = (waitHandle as IValueTaskCompletionSourcePool)?.Acquire() ?? ValueTaskCompletionSource.Rent();
        ValueTask task = vtcs.ValueTask;

        // executeOnlyOnce means the completion callback fires at most one time, either on signal
        // or on timeout.
        RegisteredWaitHandle completionCallbackReg = ThreadPool.RegisterWaitForSingleObject(
            waitObject: waitHandle,
            callBack: CompletionCallback,
            state: vtcs,
            timeout: timeout,
            executeOnlyOnce: true);

        if (cancellationToken.CanBeCanceled)
        {
            // we only care about the token if it *can* be canceled... and we only
            // want to capture the vtcs/completionCallbackReg if needed
            CancellationTokenRegistration cancellationReg = cancellationToken.Register(CancellationCallback, new CancellationState(
                    Vtcs: vtcs,
                    CompletionCallbackReg: completionCallbackReg,
                    CancellationToken: cancellationToken));

            // The registration is dropped once the wait ends, so a long-lived token does not
            // collect one per wait.
            return UnregisterWhenDoneAsync(task, cancellationReg);
        }

        return task;

        static async ValueTask UnregisterWhenDoneAsync(ValueTask task, CancellationTokenRegistration cancellationReg)
        {
            using (cancellationReg)
                await task.ConfigureAwait(false);
        }
    }

    public static ValueTask WaitOneAsync(this WaitHandle waitHandle, CancellationToken cancellationToken = default)
        => WaitOneAsync(waitHandle, Timeout.InfiniteTimeSpan, cancellationToken);

    private static OperationCanceledException ETimeoutCancellationFactory()
    {
        TimeoutException timeoutException = new TimeoutException();
        return new OperationCanceledException(timeoutException.Message, timeoutException);
    }

    /// <summary>
    /// One shared instance serves all timeouts, so it is never thrown with a fresh stack trace per
    /// wait.
    /// </summary>
    private static readonly OperationCanceledException ETimeoutCancellation = ETimeoutCancellationFactory();

    /// <summary>
    /// Disposing here returns the pooled source once its result is set; the awaiter must read the
    /// ValueTask only once.
    /// </summary>
    internal static void CompletionCallback(object state, bool timedOut)
    {
        using IPooledValueTaskCompletionSource vtcs = (IPooledValueTaskCompletionSource)state;

        if (timedOut)
        {
            vtcs.TrySetCanceled(ETimeoutCancellation);
        }
        else
        {
            vtcs.TrySetResult();
        }
    }

    internal static void CancellationCallback(object state)
    {
        CancellationState s = (CancellationState)state;
        // Unregister returning false means the wait already fired, so the completion callback owns
        // and disposes vtcs; returning here keeps it from being completed or disposed twice.
        if (!s.CompletionCallbackReg.Unregister(null)) // make sure completion isn't happening
        {
            return;
        }

        using IPooledValueTaskCompletionSource vtcs = s.Vtcs;
        vtcs.TrySetCanceled(s.CancellationToken);
    }

    private readonly record struct CancellationState(IPooledValueTaskCompletionSource Vtcs, RegisteredWaitHandle CompletionCallbackReg, CancellationToken CancellationToken);
}
