namespace PelteVia.Formats.Ini;

/// <summary>
/// Rappresenta le opzioni di transizione di <see cref="IniFile"/>.
/// </summary>
[Flags]
public enum IniTransactionOptions {
    None = 0,

    /// <summary>
    /// Sopprime il ricaricamento automatico.
    /// </summary>
    SuppressReload = 1,

    /// <summary>
    /// Sopprime le eccezioni.
    /// </summary>
    SuppressExceptions = 2,

    /// <summary>
    /// Getta <see cref="IniFileTransactionAbortedException"/> sull'annullamento della transazione.
    /// </summary>
    ThrowOnFalse = 4,

    /// <summary>
    /// Passa l'istanza effettiva all'azione.
    /// </summary>
    UseOriginalInstance = 8
}
