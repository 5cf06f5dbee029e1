/*
 * Holds a database identifier paired with a second string, AsString, and makes equality, hashing,
 * ToString and string conversion use only AsString.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using PelteVia.Collections;
using PelteVia.Threading;
using static System.IO.Path;
using static System.String;

namespace PelteVia.Data;

public readonly struct DbIdentifier : IEquatable<DbIdentifier>, IEquatable<string>
{
    public string AsString { get; init; }
    public string Identifier { get; }

    public DbIdentifier(string identifier, string asString)
    {
        Identifier = identifier;
        AsString = asString;
    }

    public DbIdentifier(IDbIdentifier dbId)
    {
        Identifier = dbId.Identifier;
        AsString = dbId.AsString;
    }

    public bool Equals(string? other) => AsString == other;

    /// <summary>
    /// Identifier takes no part in equality, so two values with the same Identifier but different
    /// AsString are unequal, and two with different Identifier but equal AsString are equal.
    /// </summary>
    public bool Equals(DbIdentifier other) => AsString == other.AsString;

    /// <summary>
    /// Any other object is compared by its ToString, and a null argument equals a value only when
    /// AsString is null.
    /// </summary>
    public override bool Equals(object? other) => other switch
    {
        DbIdentifier otherDbId => AsString == otherDbId.AsString,
        string strOther => AsString == strOther,
        _ => AsString == other?.ToString()
    };

    public override string ToString() => AsString;

    public override int GetHashCode() => AsString.GetHashCode();

    public static implicit operator string(DbIdentifier dbId) => dbId.AsString;
}
