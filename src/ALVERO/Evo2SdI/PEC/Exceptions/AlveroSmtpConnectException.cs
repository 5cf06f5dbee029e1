using PelteVia.Exceptions;
using ALVERO.UI.Exceptions;

namespace ALVERO.Evo2SdI.PEC.Exceptions;

/// <summary>
/// Eccezione scatenata in caso di errori durante la connessione SMTP/S.
/// </summary>
public class AlveroSmtpConnectException : PublicException
{
  /// <inheritdoc cref="AlveroSmtpConnectException"/>
  public AlveroSmtpConnectException(Exception innerException)
    : base("Connessione al server SMTP/S non riuscita: " + innerException.Message, innerException)
  {
  }
  
  /// <summary>
  /// Se impostato, l'errore non viene proposto all'utente con la richiesta di ritentare l'invio.
  /// </summary>
  internal bool Silent { get; init; }
}

/// <summary>
/// Eccezione scatenata in caso di errori di autenticazione SMTP/S.
/// </summary>
public class AlveroSmtpAuthException : PublicException
{
  /// <inheritdoc cref="AlveroSmtpAuthException"/>
  public AlveroSmtpAuthException(Exception innerException)
    : base("Autenticazione con il server SMTP/S non riuscita: " + innerException.Message, innerException)
  {
  }
}
