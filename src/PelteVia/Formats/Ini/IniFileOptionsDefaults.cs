namespace PelteVia.Formats.Ini;

/// <summary>
/// Default delle opzioni del file.
/// </summary>
public enum IniFileOptionsDefaults {
    /// <summary>
    /// Utilizza le opzioni predefinite.
    /// </summary>
    Default,

    /// <summary>
    /// Utilizza le opzioni di default compatibili con l'ecosistema scritto in Object Pascal.
    /// </summary>
    Pascal,

    /// <summary>
    /// The files of the Evo ERP, a Pascal program: the same as <see cref="Pascal"/>.
    /// </summary>
    Evolution = Pascal
}
