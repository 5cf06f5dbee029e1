namespace PelteVia.Resilience;

/// <summary>
///     Rappresenta un contesto di ripetizione per una specifica operazione in corso.
/// </summary>
public struct RetryContext
{
    /// <summary>
    /// A long counter: positive values count attempts started, and any value at or below zero after
    /// increment means aborted.
    /// </summary>
    private long _attemptNumber;

    /// <summary>
    ///     Ottiene il numero massimo di tentativi di esecuzione eseguibili per l'operazione alla quale
    ///     fa riferimento il contesto corrente.
    /// </summary>
    public uint? MaxAttempts { get; init; }


    /// <summary>
    ///     Avvia un nuovo tentativo, se il numero massimo di tentativi non è stato raggiunto e l'operazione non è
    ///     stata arrestata.
    /// </summary>
    /// <param name="attemptNumber">Il numero del tentativo avviato.</param>
    public bool BeginAttempt(out uint attemptNumber)
    {
        // Interlocked makes concurrent callers each get a distinct attempt number.
        var ithAttempt = Interlocked.Increment(ref _attemptNumber);

        // After Abort the counter sits near long.MinValue, so the increment stays negative and
        // every later call reports attempt 0.
        if (ithAttempt <= 0)
            //? The operation has been aborted.
            attemptNumber = 0;
        else if (ithAttempt <= (MaxAttempts ?? uint.MaxValue))
            //? If the iteration is valid...
            return (attemptNumber = (uint)ithAttempt) is var _;
        else //? Whenever the attempt exceeds to the maximum attempt that I can...
            attemptNumber = MaxAttempts ?? uint.MaxValue;

        // Undoes the increment so repeated calls past the limit or after abort never drift the
        // counter toward overflow.
        Interlocked.Decrement(ref _attemptNumber);
        return false;
    }

    /// <summary>
    ///     Azzera il numero di tentativi effettuati.
    /// </summary>
    public void Reset() => Interlocked.Exchange(ref _attemptNumber, 0);

    /// <summary>
    ///     Arresta l'operazione e, facoltativamente, genera un'eccezione del tipo
    ///     <see cref="OperationCanceledException" />.
    /// </summary>
    /// <exception cref="OperationCanceledException">
    ///     L'operazione di ripetizione è stata arrestata forzosamente, e il parametro
    ///     <paramref name="throwException" /> è <see langword="true" />.
    /// </exception>
    public void Abort(bool throwException = true)
    {
        //? Note: When _attemptNumber is a negative value, it represents an "aborted" state.
        Interlocked.Exchange(ref _attemptNumber, long.MinValue);
        // The abort state is stored before the throw, so it holds even when the exception is
        // caught.
        if (throwException) throw new OperationCanceledException();
    }
}
