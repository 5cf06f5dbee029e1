namespace PelteVia.Formats.Ini;

/// <summary>
/// Rappresenta il modo di rappresentazione dei valori booleani.
/// </summary>
public enum IniBoolRepresentation {
    /// <summary>
    /// Rappresenta i booleani come numeri interi di zero o uno.
    /// </summary>
    Numeric,

    /// <summary>
    /// Rappresenta i booleani come <see langword="false"/> o <see langword="FALSE"/>,
    /// e come <see langword="true"/> o <see langword="TRUE"/>.
    /// </summary>
    Literal
}
