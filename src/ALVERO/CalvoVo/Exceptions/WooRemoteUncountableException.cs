using System;
using System.Collections.Generic;

namespace ALVERO.CalvoVo.Exceptions;

/// <summary>
/// Segnala un errore durante il conteggio delle entità in Woo.
/// Segnala che un'operazione di conteggio ha prodotto una risposta senza contatori.
/// </summary>
public class WooRemoteUncountableException : WooRemoteException
{
    public String ResourcePath { get; }

    /// <summary>
    /// Used when a count request returns no counters, so there is no remote code or message; the
    /// resource path is kept for support staff.
    /// </summary>
    protected internal WooRemoteUncountableException(String resourcePath, Int32 statusCode, IReadOnlyDictionary<String, Object?>? data = null)
        : base($"Impossibile determinare il numero di elementi restituiti da {resourcePath}.", statusCode, String.Empty, null, data) => ResourcePath = resourcePath;
}
