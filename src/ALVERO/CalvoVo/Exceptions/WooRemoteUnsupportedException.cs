using System;
using System.Collections.Generic;

namespace ALVERO.CalvoVo.Exceptions;

/// <summary>
/// Segnala un errore riportato da WooCommerce in risposta a una chiamata API non supportata.
/// </summary>
public class WooRemoteUnsupportedException : WooRemoteException
{
    /// <summary>
    /// Hides the base default so rejected or unknown requests show their own text.
    /// </summary>
    private new const String DefaultMessage = "Richiesta non supportata";

    internal WooRemoteUnsupportedException(Int32 statusCode, String code, String remoteMessage, IReadOnlyDictionary<String, Object?> data)
        : base(DefaultMessage, statusCode, code, remoteMessage, data)
    {
        // Points to the login help as well, since these replies can stem from the user's
        // permissions.
        HelpLink = WordpressLoginHelpLink;
    }
}
