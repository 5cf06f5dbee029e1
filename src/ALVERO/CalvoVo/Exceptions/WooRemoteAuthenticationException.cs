using System;
using System.Collections.Generic;

namespace ALVERO.CalvoVo.Exceptions;

/// <summary>
/// Segnala un errore di autenticazione dall'API Woo durante una chiamata protetta.
/// </summary>
public class WooRemoteAuthenticationException : WooRemoteException
{
    /// <summary>
    /// Hides the base default so login failures show their own text.
    /// </summary>
    private new const String DefaultMessage = "Errore durante l'accesso a WooCommerce";

    /// <summary>
    /// Each factory sets the help link to the WordPress login page, since both cases are missing
    /// credentials.
    /// </summary>
    internal WooRemoteAuthenticationException(Int32 statusCode, String code, String remoteMessage, IReadOnlyDictionary<String, Object?> data)
        : base(DefaultMessage, statusCode, code, remoteMessage, data)
    {
        // An authentication failure is a credentials problem, so the login help is attached.
        HelpLink = WordpressLoginHelpLink;
    }
}
