namespace PelteVia.Resilience;

/// <summary>
///     Rappresenta un'eccezione che la libreria <i>PelteVia</i> genera automaticamente quando il numero massimo di tentativi
///     per un'operazione di ripetizione viene raggiunto.
/// </summary>
public class RetryLimitException : OperationCanceledException
{
    /// <summary>
    /// Used when no message is given; the type derives from OperationCanceledException, so callers
    /// catching cancellation also catch the limit.
    /// </summary>
    private const string DefaultMessage = "Raggiunto il limite massimo di tentativi per l'operazione.";

    /// <inheritdoc />
    public RetryLimitException(string? message, Exception? innerException = null) : base(message, innerException)
    {
    }

    /// <summary>
    ///     Inizializza una nuova istanza di questa classe.
    /// </summary>
    /// <param name="innerException">Il valore della proprietà del messaggio di errore principale.</param>
    public RetryLimitException(Exception? innerException = null)
        : this(DefaultMessage, innerException)
    {
    }
}
