using PelteVia.Exceptions;
using System;

namespace ALVERO.CalvoVo.Exceptions;

/// <summary>
/// Segnala un problema durante l'interazione con WooCommerce.
/// </summary>
public class WooPublicException : PublicException
{
    /// <summary>
    /// Shared with the remote exceptions so every login problem points users to the same help page.
    /// </summary>
    internal const string WordpressLoginHelpLink = "https://woocommerce.github.io/woocommerce-rest-api-docs/#authentication";

    /// <summary>
    /// Inizializza una nuova istanza di <see cref="WooPublicException"/> con un messaggio che può essere utilizzato dall'utente finale.
    /// </summary>
    /// <param name="publicMessage">
    /// <para>
    /// Un <see cref="String"/> contenente un messaggio che può essere utilizzato dall'utente finale, opzionalmente localizzato.
    /// </para>
    /// <para>-oppure-</para>
    /// <para>
    /// Un <see langword="null"/> se non viene specificato.
    /// </para>
    /// </param>
    /// <param name="innerException">
    /// <para>
    /// L'<see cref="Exception"/> che ha causato l'eccezione corrente.
    /// </para>
    /// <para>-oppure-</para>
    /// <para>
    /// Un <see langword="null"/> riferimento (<see langword="Nothing"/> in Visual Basic) se nessuna eccezione interna è specificata.
    /// </para>
    /// </param>
    public WooPublicException(String publicMessage, Exception? innerException = null)
        : base(publicMessage, innerException) { }

    /// <summary>
    /// Inizializza una nuova istanza di <see cref="WooPublicException"/> con un messaggio che può essere utilizzato dall'utente finale e il messaggio dell'errore originale.
    /// </summary>
    /// <param name="publicMessage">
    /// <para>
    /// Un <see cref="String"/> contenente un messaggio che può essere utilizzato dall'utente finale, opzionalmente localizzato.
    /// </para>
    /// <para>-oppure-</para>
    /// <para>
    /// Un <see langword="null"/> se non viene specificato.
    /// </para>
    /// </param>
    /// <param name="message">
    /// <para>
    /// Un <see cref="String"/> con il messaggio originale da fornire al personale tecnico.  Questo può includere informazioni sensibili non destinate agli utenti finali. Può essere un <see langword="null"/> se non viene specificato.
    /// </para>
    /// </param>
    /// <param name="innerException">
    /// <para>
    /// L'<see cref="Exception"/> che ha causato l'eccezione corrente.
    /// </para>
    /// <para>-oppure-</para>
    /// <para>
    /// Un <see langword="null"/> riferimento (<see langword="Nothing"/> in Visual Basic) se nessuna eccezione interna è specificata.
    /// </para>
    /// </param>
    public WooPublicException(String publicMessage, String message, Exception? innerException = null)
        : base(publicMessage, message, innerException) { }

    /// <summary>
    /// Restituisce un <see cref="WooPublicException"/> da utilizzare quando non viene specificato il nome utente nel contesto.
    /// </summary>
    /// <returns>
    /// <para>Il valore dell'oggetto <see cref="WooPublicException"/>.</para>
    /// </returns>
    public static WooPublicException UnspecifiedUser(Exception? innerException = null) =>
        new("È necessario specificare il nome dell'utente Wordpress.", innerException) { HelpLink = WordpressLoginHelpLink };

    /// <summary>
    /// Restituisce un <see cref="WooPublicException"/> da utilizzare quando non viene specificata la password nel contesto.
    /// </summary>
    /// <returns>
    /// <para>Il valore dell'oggetto <see cref="WooPublicException"/>.</para>
    /// </returns>
    public static WooPublicException UnspecifiedPassword(Exception? innerException = null) =>
        new("È necessario specificare la password per l'API Wordpress.", innerException) { HelpLink = WordpressLoginHelpLink };
}
