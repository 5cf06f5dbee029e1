using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text;
using PelteVia.Threading;

namespace PelteVia.Resilience;

/// <summary>
///     Rappresenta una struttura leggera in grado di invocare ``tentativi'' di eseguire operazioni asincrone che potrebbero
///     fallire, ripetendole con una logica personalizzabile.
/// </summary>
public readonly struct RetryValueTask : IEquatable<RetryValueTask>
{
    /// <summary>
    ///     Ottiene il contesto di ripetizione che il metodo <see cref="AsValueTask" />
    ///     utilizza per effettuare i tentativi.
    /// </summary>
    public IRetryContext RetryContext { get; }

    /// <summary>
    ///     Ottiene l'azione da invocare per effettuare il singolo tentativo di ripetizione.
    /// </summary>
    private AsyncRetryAction OnInvoke { get; init; }

    /// <summary>
    /// Internal init so the extension methods can set it in an object initializer; outside code
    /// changes it only through Catch, which returns a copy.
    /// </summary>
    internal AsyncRetryExceptionHandler? OnException { get; init; }

    /// <summary>
    ///     Inizializza una nuova istanza di questa struttura.
    /// </summary>
    /// <param name="retryContext">
    ///     Il contesto di ripetizione che il metodo <see cref="AsValueTask" />
    ///     utilizzerà per effettuare i tentativi.
    /// </param>
    /// <param name="onInvoke">
    ///     L'azione da invocare per effettuare il singolo tentativo di ripetizione.
    /// </param>
    public RetryValueTask(IRetryContext retryContext, AsyncRetryAction onInvoke)
    {
        // Assigned explicitly so every auto-property of the readonly struct is set in the
        // constructor.
        OnException = null;
        RetryContext = retryContext;
        OnInvoke = onInvoke;
    }

    /// <summary>
    ///     Modifica il gestore degli eventi opzionale invocato in caso di eccezione durante un tentativo di
    ///     ripetizione del quale viene restituita istanza corrente.
    /// </summary>
    /// <param name="override">
    ///     <see langword="true" /> per indicare che il gestore specificato debba sovrascrivere
    ///     quello configurato in precedenza, qualora fosse già configurato; <see langword="false" /> per non effettuare la
    ///     sovrascrittura e generare <see cref="InvalidOperationException" />.
    /// </param>
    /// <param name="handler">
    ///     Il nuovo gestore che verrà invocato in caso di eccezione.
    /// </param>
    /// <exception cref="InvalidOperationException">
    ///     Il parametro <paramref name="override" /> è <see langword="false" /> come
    ///     valore, ma un gestore degli eventi è stato configurato in precedenza.
    /// </exception>
    public RetryValueTask Catch(bool @override, AsyncRetryExceptionHandler? handler)
    {
        // The struct is readonly, so the handler is never changed in place; a copy with the new
        // handler is returned and the original keeps its own.
        if (@override || OnException == null)
        {
            var result = this with { OnException = handler };
            return result;
        }

        throw new InvalidOperationException("Il metodo Catch va richiamato una volta soltanto.");
    }

    /// <summary>
    ///     Configura un gestore degli eventi da invocare in caso di eccezione durante un tentativo di ripetizione del
    ///     quale viene restituita istanza corrente.
    /// </summary>
    /// <param name="handler">
    ///     Il gestore opzionale che verrà invocato in caso di eccezione.
    /// </param>
    /// <exception cref="InvalidOperationException">
    ///     Un gestore degli eventi è stato configurato in precedenza.
    /// </exception>
    public RetryValueTask Catch(AsyncRetryExceptionHandler? handler)
    {
        // Without override, setting a handler twice throws; a null handler counts as unset, so it
        // can be replaced later.
        return Catch(false, handler);
    }

    /// <summary>
    ///     Rappresenta il metodo da richiamare, in attesa dell'esito, per stabilire se avviare un nuovo
    ///     tentativo oppure terminare l'operazione con l'esito auspicato.
    /// </summary>
    public async LibValueTask AsValueTask()
    {
        // A default-constructed struct has no context; awaiting it completes at once with no
        // attempts made.
        if (RetryContext is null)
            return;

        //? Pending exception, if we have any.
        ExceptionDispatchInfo? pendingException = null;
        // The context is shared by reference, so Abort called from inside OnInvoke makes the next
        // BeginAttempt false.
        while (RetryContext.BeginAttempt(out var attemptNumber))
        {
            try
            {
                // Awaited inside the try so both synchronous throws and faulted tasks reach the
                // handler.
                await OnInvoke(RetryContext, attemptNumber);

                //? Task succeeded, let's gracefully exit.
                return;
            }
            catch (Exception ex)
            {
                //? The event handler isn't willing to retry for this specific exception.
                if (OnException is not null && !await OnException(ex, attemptNumber))
                    throw;

                // Only the last retried exception is kept; earlier ones are dropped.
                pendingException = ExceptionDispatchInfo.Capture(ex);
            }
        }

        //! At this point, the loop exited. We throw the exception as soon as possible, if any.
        pendingException?.Throw();

        // Reached only when the loop never started, such as when the context was aborted or
        // exhausted beforehand.
        throw new RetryLimitException();
    }

    /// <summary>
    ///     Ottiene un oggetto che effettua il wrapping dell'istanza corrente e può essere utilizzato nei modi tradizionali
    ///     dei task asincroni (<see cref="Task.Run(Func{Task})" />, <see langword="await" />, <i>ecc...</i>).
    /// </summary>
    public ConfiguredValueTaskAwaitable.ConfiguredValueTaskAwaiter GetAwaiter()
    {
        // Each GetAwaiter call runs AsValueTask again, so awaiting the same value twice starts a
        // second round of attempts on the same context.
        return AsValueTask().GetAwaiter();
    }

    /// <summary>
    ///     Avvia i tentativi, come <see cref="GetAwaiter"/>, continuando o meno sul contesto catturato.
    /// </summary>
    public ConfiguredValueTaskAwaitable ConfigureAwait(bool continueOnCapturedContext)
        => AsValueTask().ConfigureAwait(continueOnCapturedContext);

    /// <inheritdoc />
    public override string ToString()
    {
        var sb = new StringBuilder();
        sb.Append(nameof(RetryValueTask));
        sb.Append(" { ");
        if (PrintMembers(sb))
            sb.Append(' ');

        sb.Append('}');

        return sb.ToString();
    }

    /// <summary>
    /// Only the context is printed; the delegates are left out of the text.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append(nameof(RetryContext));
        builder.Append(" = ");
        builder.Append(RetryContext);
        return true;
    }

    /// <inheritdoc />
    public static bool operator !=(RetryValueTask left, RetryValueTask right)
    {
        return !(left == right);
    }

    /// <inheritdoc />
    public static bool operator ==(RetryValueTask left, RetryValueTask right)
    {
        return left.Equals(right);
    }

    /// <inheritdoc />
    public override int GetHashCode()
    {
        // Combines all three fields in the same order as Equals, so equal values always give equal
        // hashes.
        return (EqualityComparer<IRetryContext>.Default.GetHashCode(RetryContext) * -1521134295 +
                EqualityComparer<AsyncRetryAction>.Default.GetHashCode(OnInvoke)) * -1521134295 +
               EqualityComparer<AsyncRetryExceptionHandler?>.Default.GetHashCode(OnException!);
    }

    /// <inheritdoc />
    public override bool Equals(object? obj)
    {
        return obj is RetryValueTask other && Equals(other);
    }

    /// <inheritdoc />
    public bool Equals(RetryValueTask other)
    {
        return EqualityComparer<IRetryContext>.Default.Equals(RetryContext, other.RetryContext) &&
               EqualityComparer<AsyncRetryAction>.Default.Equals(OnInvoke, other.OnInvoke) &&
               EqualityComparer<AsyncRetryExceptionHandler?>.Default.Equals(OnException, other.OnException);
    }
}

/// <summary>
///     Rappresenta una struttura leggera in grado di invocare ``tentativi'' di eseguire operazioni asincrone che potrebbero
///     fallire, ripetendole con una logica personalizzabile.
/// </summary>
public readonly struct RetryValueTask<T> : IEquatable<RetryValueTask<T>>
{
    /// <summary>
    ///     Ottiene il contesto di ripetizione che il metodo <see cref="AsValueTask" />
    ///     utilizza per effettuare i tentativi.
    /// </summary>
    public IRetryContext RetryContext { get; }

    /// <summary>
    ///     Ottiene l'azione da invocare per effettuare il singolo tentativo di ripetizione.
    /// </summary>
    private AsyncRetryFunc<T> OnInvoke { get; init; }

    internal AsyncRetryExceptionHandler? OnException { get; init; }

    /// <summary>
    ///     Inizializza una nuova istanza di questa struttura.
    /// </summary>
    /// <param name="retryContext">
    ///     Il contesto di ripetizione che il metodo <see cref="AsValueTask" />
    ///     utilizzerà per effettuare i tentativi.
    /// </param>
    /// <param name="onInvoke">
    ///     L'azione da invocare per effettuare il singolo tentativo di ripetizione.
    /// </param>
    public RetryValueTask(IRetryContext retryContext, AsyncRetryFunc<T> onInvoke)
    {
        OnException = null;
        RetryContext = retryContext;
        OnInvoke = onInvoke;
    }

    /// <summary>
    ///     Modifica il gestore degli eventi opzionale invocato in caso di eccezione durante un tentativo di
    ///     ripetizione del quale viene restituita istanza corrente.
    /// </summary>
    /// <param name="override">
    ///     <see langword="true" /> per indicare che il gestore specificato debba sovrascrivere
    ///     quello configurato in precedenza, qualora fosse già configurato; <see langword="false" /> per non effettuare la
    ///     sovrascrittura e generare <see cref="InvalidOperationException" />.
    /// </param>
    /// <param name="handler">
    ///     Il nuovo gestore che verrà invocato in caso di eccezione.
    /// </param>
    /// <exception cref="InvalidOperationException">
    ///     Il parametro <paramref name="override" /> è <see langword="false" /> come
    ///     valore, ma un gestore degli eventi è stato configurato in precedenza.
    /// </exception>
    public RetryValueTask<T> Catch(bool @override, AsyncRetryExceptionHandler? handler)
    {
        if (@override || OnException == null)
        {
            var result = this with { OnException = handler };
            return result;
        }

        throw new InvalidOperationException("Il metodo Catch va richiamato una volta soltanto.");
    }

    /// <summary>
    ///     Configura un gestore degli eventi da invocare in caso di eccezione durante un tentativo di ripetizione del
    ///     quale viene restituita istanza corrente.
    /// </summary>
    /// <param name="handler">
    ///     Il gestore opzionale che verrà invocato in caso di eccezione.
    /// </param>
    /// <exception cref="InvalidOperationException">
    ///     Un gestore degli eventi è stato configurato in precedenza.
    /// </exception>
    public RetryValueTask<T> Catch(AsyncRetryExceptionHandler? handler)
    {
        return Catch(false, handler);
    }

    /// <summary>
    ///     Rappresenta il metodo da richiamare, in attesa dell'esito, per stabilire se avviare un nuovo
    ///     tentativo oppure terminare l'operazione con l'esito auspicato.
    /// </summary>
    public async LibValueTask<T> AsValueTask()
    {
        // A default-constructed struct yields default(T) without attempts.
        if (RetryContext is null)
            return default!;

        //? Pending exception, if we have any.
        ExceptionDispatchInfo? pendingException = null;
        while (RetryContext.BeginAttempt(out var attemptNumber))
        {
            try
            {
                //? Task succeeded, let's gracefully exit.
                return await OnInvoke(RetryContext, attemptNumber);
            }
            catch (Exception ex)
            {
                //? The event handler isn't willing to retry for this specific exception.
                if (OnException is not null && !await OnException(ex, attemptNumber))
                    throw;

                // Only the last retried exception is kept; earlier ones are dropped.
                pendingException = ExceptionDispatchInfo.Capture(ex);
            }
        }

        //! At this point, the loop exited. We throw the exception as soon as possible, if any.
        pendingException?.Throw();

        // Reached only when no attempt ran, such as when the context was aborted or exhausted
        // before starting.
        throw new RetryLimitException();
    }

    /// <summary>
    ///     Ottiene un oggetto che effettua il wrapping dell'istanza corrente e può essere utilizzato nei modi tradizionali
    ///     dei task asincroni (<see cref="Task.Run(Func{Task})" />, <see langword="await" />, <i>ecc...</i>).
    /// </summary>
    public ConfiguredValueTaskAwaitable<T>.ConfiguredValueTaskAwaiter GetAwaiter()
    {
        // Each GetAwaiter call runs AsValueTask again, so awaiting twice repeats the attempts.
        return AsValueTask().GetAwaiter();
    }

    /// <inheritdoc cref="RetryValueTask.ConfigureAwait"/>
    public ConfiguredValueTaskAwaitable<T> ConfigureAwait(bool continueOnCapturedContext)
        => AsValueTask().ConfigureAwait(continueOnCapturedContext);

    /// <inheritdoc />
    public override string ToString()
    {
        var sb = new StringBuilder();
        // The name printed lacks the type argument, so both generic and non-generic values print
        // the same prefix.
        sb.Append(nameof(RetryValueTask));
        sb.Append(" { ");
        if (PrintMembers(sb))
            sb.Append(' ');

        sb.Append('}');

        return sb.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append(nameof(RetryContext));
        builder.Append(" = ");
        builder.Append(RetryContext);
        return true;
    }

    /// <inheritdoc />
    public static bool operator !=(RetryValueTask<T> left, RetryValueTask<T> right)
    {
        return !(left == right);
    }

    /// <inheritdoc />
    public static bool operator ==(RetryValueTask<T> left, RetryValueTask<T> right)
    {
        return left.Equals(right);
    }

    /// <inheritdoc />
    public override int GetHashCode()
    {
        return (EqualityComparer<IRetryContext>.Default.GetHashCode(RetryContext) * -1521134295 +
                EqualityComparer<AsyncRetryFunc<T>>.Default.GetHashCode(OnInvoke)) * -1521134295 +
               EqualityComparer<AsyncRetryExceptionHandler?>.Default.GetHashCode(OnException!);
    }

    /// <inheritdoc />
    public override bool Equals(object? obj)
    {
        return obj is RetryValueTask<T> other && Equals(other);
    }

    /// <inheritdoc />
    public bool Equals(RetryValueTask<T> other)
    {
        return EqualityComparer<IRetryContext>.Default.Equals(RetryContext, other.RetryContext) &&
               EqualityComparer<AsyncRetryFunc<T>>.Default.Equals(OnInvoke, other.OnInvoke) &&
               EqualityComparer<AsyncRetryExceptionHandler?>.Default.Equals(OnException, other.OnException);
    }
}
