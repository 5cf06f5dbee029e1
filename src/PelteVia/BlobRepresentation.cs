namespace PelteVia;

/// <summary>
/// Represents the blob representation.
/// </summary>
public enum BlobRepresentation {

    /// <summary>
    /// Represents the Hexadecimal blob representation, uppercase.
    /// </summary>
    UppercaseHexadecimal = 0,

    /// <summary>
    /// Represents the Hexadecimal blob representation, lowercase.
    /// </summary>
    LowercaseHexadecimal = 1,

    /// <summary>
    /// Represents the Base64 blob representation.
    /// </summary>
    Base64 = 2,

    /// <summary>
    /// XML Schema's base64Binary, the same text as <see cref="Base64"/>.
    /// </summary>
    Xml = Base64
}
