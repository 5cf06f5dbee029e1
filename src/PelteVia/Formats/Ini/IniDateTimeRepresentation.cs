namespace PelteVia.Formats.Ini;

/// <summary>
/// Rappresenta il modo di rappresentazione delle date.
/// </summary>
public enum IniDateTimeRepresentation {
    /// <summary>
    /// Indica ISO8601.
    /// </summary>
    Iso8601,

    /// <summary>
    /// Indica RFC1123.
    /// </summary>
    Rfc1123,

    /// <summary>
    /// Indica formati standard di Pascal, UTC non compreso.
    /// </summary>
    PascalDateTimeString,

    /// <summary>
    /// Indica formati standard di Pascal, UTC e non UTC.
    /// </summary>
    PascalDateTimeUtcString,

    /// <summary>
    /// Indica il timestamp POSIX in millisecondi.
    /// </summary>
    UnixMilliseconds,

    /// <summary>
    /// Indica il timestamp POSIX in secondi.
    /// </summary>
    UnixSeconds
}
