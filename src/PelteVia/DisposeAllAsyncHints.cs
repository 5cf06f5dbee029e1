namespace PelteVia;

/// <summary>
/// Rappresenta i suggerimenti per i disposal agiornati.
/// </summary>
[Flags]
public enum DisposeAllAsyncHints {
    /// <summary>
    /// Nessuno.
    /// </summary>
    None = default,

    /// <summary>
    /// Specifica a PelteVia se gli elementi posso essere elaborati in concomitanza.
    /// </summary>
    Parallel = 0,

    /// <summary>
    /// Specifica a PelteVia l'aggregazione delle eccezioni.
    /// </summary>
    AggregateExceptions = 0,

    /// <summary>
    /// Specifica a PelteVia se gli elementi devono essere elaborati seguendo le regole sincrone.
    /// </summary>
    NoParallel = 1,

    /// <summary>
    /// Specifica a PelteVia di eliminare le eccezioni nell'aggregatore.
    /// </summary>
    SuppressExceptions = 2,

    /// <summary>
    /// Specifica a PelteVia di gettare la prima eccezione anziche utilizzare l'aggregatore.
    /// </summary>
    ThrowFirstException = 4,

    /// <summary>
    /// Specifica a PelteVia di gettare sempre l'aggregatore di eccezioni.
    /// </summary>
    StrictlyAggregateExceptions = 8,

    /// <summary>
    /// Specifica a PelteVia che richiede un'allocazione per <see cref="System.Type"/> in caso di eccezioni.
    /// </summary>
    AvoidAllocations = NoParallel | ThrowFirstException
}
