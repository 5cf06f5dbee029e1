namespace PelteVia.Formats.Ini;

/// <summary>
/// Modalità di fuga delle stringhe.
/// </summary>
public enum IniStringEscapingMode : sbyte {
    /// <summary>
    /// Non esegue la fuga delle stringhe.
    /// </summary>
    Unescaped = -1,

    /// <summary>
    /// Esegue la fuga delle stringhe in automatico.
    /// </summary>
    Auto,

    /// <summary>
    /// Esegue la fuga delle stringhe tra apici singoli in modo coerente con la codifica ANSI di Pascal.
    /// </summary>
    Ansi,

    /// <summary>
    /// Esegue la fuga delle stringhe come virgolette doppie utilizzando la codifica JSON.
    /// </summary>
    UseJsonEncoding
}
