namespace PelteVia.Resilience;

using PelteVia.Threading;

/// <summary>
/// Rappresenta un gestore di eccezioni asincrono.
/// </summary>
/// <remarks>
/// Restituire <see langword="true"/> indica di tentare nuovamente il retry dell'azione,
/// altrimenti verrà propagata l'eccezione.
/// </remarks>
public delegate LibValueTask<bool> AsyncRetryExceptionHandler(Exception exception, uint currentAttempt);
