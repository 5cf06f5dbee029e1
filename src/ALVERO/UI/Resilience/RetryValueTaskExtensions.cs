/*
 * Adds Catch overloads for RetryValueTask and RetryValueTask<T> that route each failure through a
 * progress-aware handler. Each failure is wrapped with the given controller, and the handler's
 * dialog result is turned into the boolean retry decision that the underlying Catch takes. A
 * canceling result instead ends the chain by throwing a UserCancellationException that carries the
 * original exception.
 */
using PelteVia.Resilience;
using ALVERO.Resilience;
using ALVERO.UI.Elements.Dialogs.Primitives;
using ALVERO.UI.Elements.Progress;
using ALVERO.UI.Exceptions;

namespace ALVERO.UI.Resilience;

public static class RetryValueTaskExtensions
{
    #region RetryValueTask

    public static RetryValueTask Catch(this RetryValueTask retryValueTask,
                                       IAlveroProgressController parentWindow, bool @override,
                                       AlveroAsyncProgressExceptionHandler handler)
    {
        return retryValueTask.Catch(@override,
            async baseFailure =>
            {
                AlveroAsyncProgressFailedAttempt failure = new(baseFailure, parentWindow);

                // The lambda captures the handler parameter itself, so this assignment persists
                // and the default handler is built once, on the first failure, then reused for
                // later ones.
                handler ??= AlveroAsyncProgressExceptionOptions.Default.ToExceptionHandler();

                return ConvertResult(await handler(failure), failure.Exception);
            });
    }

    public static RetryValueTask Catch(this RetryValueTask retryValueTask,
                                       IAlveroProgressController parentWindow, AlveroAsyncProgressExceptionHandler handler)
    {
        // Shorthand that always passes false for the override flag.
        return retryValueTask.Catch(parentWindow, false, handler);
    }

    #endregion

    #region RetryValueTask<T>

    public static RetryValueTask<T> Catch<T>(this RetryValueTask<T> retryValueTask, IAlveroProgressController parentWindow,
                                             bool @override, AlveroAsyncProgressExceptionHandler handler)
    {
        return retryValueTask.Catch(@override, async baseFailure =>
        {
            AlveroAsyncProgressFailedAttempt failure = new(baseFailure, parentWindow);

            handler ??= AlveroAsyncProgressExceptionOptions.Default.ToExceptionHandler();

            return ConvertResult(await handler(failure), failure.Exception);
        });
    }

    public static RetryValueTask<T> Catch<T>(this RetryValueTask<T> retryValueTask, IAlveroProgressController parentWindow,
                                             AlveroAsyncProgressExceptionHandler handler)
    {
        return retryValueTask.Catch(parentWindow, false, handler);
    }

    #endregion

    /// <summary>
    /// The cancel check runs first, so a canceling result throws before retrying is considered.
    /// Otherwise a retrying result returns true and any other result returns false.
    /// </summary>
    private static bool ConvertResult(this AlveroDialogResult dialogResult, System.Exception innerException)
    {
        if (dialogResult.IsCanceling())
            throw new UserCancellationException(innerException);

        return dialogResult.IsRetrying();
    }
}
