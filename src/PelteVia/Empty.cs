namespace PelteVia;

/// <summary>
/// A value that carries nothing: the result type of what has no result.
/// </summary>
public readonly struct Empty : IEquatable<Empty>
{
    public static Empty Value => default;

    public bool Equals(Empty other) => true;
    public override bool Equals(object? obj) => obj is Empty;
    public override int GetHashCode() => 0;
    public override string ToString() => "()";

    public static bool operator ==(Empty left, Empty right) => true;
    public static bool operator !=(Empty left, Empty right) => false;
}
