using PelteVia.Threading;

namespace PelteVia.Resilience;

/// <summary>
///     Rappresenta un contesto di ripetizione, condivisibile tra più tentativi di una stessa operazione.
/// </summary>
public interface IRetryContext
{
    /// <inheritdoc cref="RetryContext.MaxAttempts"/>
    uint? MaxAttempts { get; }

    /// <inheritdoc cref="RetryContext.BeginAttempt"/>
    bool BeginAttempt(out uint attemptNumber);

    /// <inheritdoc cref="RetryContext.Reset"/>
    void Reset();

    /// <inheritdoc cref="RetryContext.Abort"/>
    void Abort(bool throwException = true);
}

/// <summary>
/// Rappresenta l'operazione sincrona da svolgere ad ogni tentativo.
/// </summary>
public delegate void RetryAction(ref RetryContext retryContext, uint attempt);

/// <summary>
/// Rappresenta l'operazione sincrona, con un risultato, da svolgere ad ogni tentativo.
/// </summary>
public delegate T RetryFunc<T>(ref RetryContext retryContext, uint attempt);

/// <summary>
/// Rappresenta l'operazione asincrona, con un risultato, da svolgere ad ogni tentativo.
/// </summary>
public delegate LibValueTask<T> AsyncRetryFunc<T>(IRetryContext retryContext, uint attempt);

/// <summary>
/// Rappresenta un gestore di eccezioni sincrono: <see langword="true"/> indica di tentare nuovamente.
/// </summary>
public delegate bool RetryExceptionHandler(Exception exception, uint currentAttempt);
