namespace PelteVia.Exceptions;

using System.Collections;

/// <summary>
/// Represents an exception that accepts and expose public data.
/// </summary>
public interface IPublicException {
    /// <summary>
    /// Retrieves the public part of this message.
    /// </summary>
    public string PublicMessage { get; }

    /// <summary>
    /// Retrieves a key-value dictionary that is the public data for this exception.
    /// </summary>
    public IDictionary PublicData { get; }

    /// <summary>
    /// Retrieves the public help link.
    /// </summary>
    public string? HelpLink { get; }
}
