using System.Diagnostics.CodeAnalysis;

namespace PelteVia.Data;

/// <summary>
/// Protected database identifier.
/// </summary>
public interface IDbIdentifier : IEquatable<string>, IEquatable<IDbIdentifier>
{
    /// <summary>
    /// Constructed value.
    /// </summary>
    string AsString { get; }
    /// <summary>
    /// Original identifier.
    /// </summary>
    string Identifier { get; }
}
