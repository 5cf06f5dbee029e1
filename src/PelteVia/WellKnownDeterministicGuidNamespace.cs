namespace PelteVia;

/// <summary>
/// Represents the namespace of a <see cref="DeterministicGuidGenerator"/>
/// </summary>
public enum WellKnownDeterministicGuidNamespace {
    /// <summary>
    /// Host Name or IP Address well known namespace.
    /// </summary>
    Dns = 1,

    /// <summary>
    /// URL well known namespace.
    /// </summary>
    Url = 2,

    /// <summary>
    /// ISO OID namespace.
    /// </summary>
    IsoOid = 3
}
