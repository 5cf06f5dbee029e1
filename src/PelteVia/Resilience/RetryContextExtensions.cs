using System.ComponentModel;
using System.Runtime.ExceptionServices;

namespace PelteVia.Resilience;

/// <summary>
///     Fornisce una serie di metodi in grado di facilitare l'utilizzo del tipo <see cref="RetryContext" />.
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public static class RetryContextExtensions
{

    /// <summary>
    ///     Esegue un'azione in modo sincrono, eseguendo una serie di nuovi tentativi in base alle risposte fornite dal
    ///     gestore dell'eccezione.
    /// </summary>
    /// <param name="retryContext">Il contesto di ripetizione correntemente in uso.</param>
    /// <param name="action">
    ///     L'azione che rappresenta il singolo tentativo, eseguibile mediante il metodo
    ///     <see cref="RetryAction.Invoke" />.
    /// </param>
    /// <param name="onException">
    ///     Il servizio opzionale per gestire le eccezioni occorse durante l'esecuzione dell'azione specificata
    ///     come parametro.
    /// </param>
    /// <exception cref="RetryLimitException">
    ///     Il numero massimo di tentativi configurato nel parametro <paramref name="retryContext" /> è
    ///     stato raggiunto.
    /// </exception>
    /// <exception cref="OperationCanceledException">
    ///     L'operazione di ripetizione è stata arrestata forzosamente.
    /// </exception>
    public static void Invoke(this ref RetryContext retryContext, RetryAction action,
        RetryExceptionHandler? onException = null)
    {
        // The captured info keeps the last failure's original stack trace, so rethrowing it after
        // the loop reports where the action failed, not this method.
        ExceptionDispatchInfo? exceptional = null;
        // BeginAttempt returns false once the limit is passed or after Abort, and that ends the
        // loop; with MaxAttempts of 3, attempts 1, 2 and 3 run and the fourth call returns false.
        while (retryContext.BeginAttempt(out var attemptNumber))
            try
            {
                // The context is passed by ref so the action can call Abort on the same struct the
                // loop checks, rather than on a copy.
                action.Invoke(ref retryContext, attemptNumber);
                return;
            }
            catch (Exception ex) when (onException?.Invoke(ex, attemptNumber) ?? true)
            {
                //? Exception catched and handled. Let's try once more.
                exceptional = ExceptionDispatchInfo.Capture(ex);
            }

        //! This indicates that the maximum number of attempts for the action has been reached.
        //! So the loop has come to end. We throw the exception as soon as possible, if any.

        exceptional?.Throw();

        //? No exception has been thrown.
        throw new RetryLimitException();
    }

    /// <summary>
    ///     Esegue un'azione in modo sincrono, eseguendo una serie di nuovi tentativi in base alle risposte fornite dal
    ///     gestore dell'eccezione.
    /// </summary>
    /// <param name="retryContext">Il contesto di ripetizione correntemente in uso.</param>
    /// <param name="action">
    ///     L'azione che rappresenta il singolo tentativo, eseguibile mediante il metodo
    ///     <see cref="RetryAction.Invoke" />.
    /// </param>
    /// <param name="onException">
    ///     Il servizio opzionale per gestire le eccezioni occorse durante l'esecuzione dell'azione specificata
    ///     come parametro.
    /// </param>
    /// <exception cref="RetryLimitException">
    ///     Il numero massimo di tentativi configurato nel parametro <paramref name="retryContext" /> è
    ///     stato raggiunto.
    /// </exception>
    /// <exception cref="OperationCanceledException">
    ///     L'operazione di ripetizione è stata arrestata forzosamente.
    /// </exception>
    public static T Invoke<T>(this ref RetryContext retryContext, RetryFunc<T> action,
        RetryExceptionHandler? onException = null)
    {
        // Same flow as the non-generic Invoke; only the success path returns the action's value.
        ExceptionDispatchInfo? exceptional = null;
        // A context that was aborted or is already past its limit makes this false on the first
        // call, so the action never runs and RetryLimitException is thrown.
        while (retryContext.BeginAttempt(out var attemptNumber))
            try
            {
                // A handler that returns false makes the filter fail, so that exception leaves the
                // loop at once with its stack unwound normally; a missing handler retries every
                // exception.
                return action.Invoke(ref retryContext, attemptNumber);
            }
            catch (Exception ex) when (onException?.Invoke(ex, attemptNumber) ?? true)
            {
                //? Exception catched and handled. Let's try once more.
                exceptional = ExceptionDispatchInfo.Capture(ex);
            }

        //! This indicates that the maximum number of attempts for the action has been reached.
        //! So the loop has come to end. We throw the exception as soon as possible, if any.

        exceptional?.Throw();

        //? No exception has been thrown.
        throw new RetryLimitException();
    }

    /// <summary>
    ///     Esegue un'azione in modo asincrono, eseguendo una serie di nuovi tentativi in base alle risposte fornite dal
    ///     gestore dell'eccezione.
    /// </summary>
    /// <param name="retryContext">Il contesto di ripetizione correntemente in uso.</param>
    /// <param name="action">
    ///     L'azione che rappresenta il singolo tentativo, eseguibile mediante il metodo
    ///     <see cref="AsyncRetryAction.Invoke" />.
    /// </param>
    /// <param name="onException">
    ///     Il servizio opzionale per gestire le eccezioni occorse durante l'esecuzione dell'azione specificata
    ///     come parametro.
    /// </param>
    /// <exception cref="RetryLimitException">
    ///     Il numero massimo di tentativi configurato nel parametro <paramref name="retryContext" /> è
    ///     stato raggiunto.
    /// </exception>
    /// <exception cref="OperationCanceledException">
    ///     L'operazione di ripetizione è stata arrestata forzosamente.
    /// </exception>
    public static RetryValueTask InvokeAsync(this IRetryContext retryContext, AsyncRetryAction action,
        AsyncRetryExceptionHandler? onException = null)
    {
        // Nothing runs here; attempts start only when the returned value is awaited or AsValueTask
        // is called.
        return new RetryValueTask(retryContext, action) { OnException = onException };
    }

    /// <summary>
    ///     Esegue un'azione in modo asincrono, eseguendo una serie di nuovi tentativi in base alle risposte fornite dal
    ///     gestore dell'eccezione.
    /// </summary>
    /// <param name="retryContext">Il contesto di ripetizione correntemente in uso.</param>
    /// <param name="action">
    ///     L'azione che rappresenta il singolo tentativo, eseguibile mediante il metodo
    ///     <see cref="AsyncRetryFunc{T}.Invoke" />.
    /// </param>
    /// <param name="onException">
    ///     Il servizio opzionale per gestire le eccezioni occorse durante l'esecuzione dell'azione specificata
    ///     come parametro.
    /// </param>
    /// <exception cref="RetryLimitException">
    ///     Il numero massimo di tentativi configurato nel parametro <paramref name="retryContext" /> è
    ///     stato raggiunto.
    /// </exception>
    /// <exception cref="OperationCanceledException">
    ///     L'operazione di ripetizione è stata arrestata forzosamente.
    /// </exception>
    public static RetryValueTask<T> InvokeAsync<T>(this IRetryContext retryContext, AsyncRetryFunc<T> action,
        AsyncRetryExceptionHandler? onException = null)
    {
        // Nothing runs here; attempts start only when the returned value is awaited or AsValueTask
        // is called.
        return new RetryValueTask<T>(retryContext, action) { OnException = onException };
    }
}
