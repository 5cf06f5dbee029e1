/*
 * Wraps a path string in a value type whose default instance reads as an empty string. Joins go
 * through Path.Join, and equality and hashing compare the text ordinally, ignoring case on Windows
 * only.
 */
namespace PelteVia.IO;

/// <summary>
/// A file system path, joined with <c>/</c> and converted to and from <see cref="string"/>.
/// </summary>
public readonly struct PathString : IEquatable<PathString>, IEquatable<string>
{
    /// <summary>
    /// Null only for default(PathString) or a null string passed in; AsString turns it into an
    /// empty string.
    /// </summary>
    private readonly string? _path;

    public PathString(string path) => _path = path;

    public PathString(params string[] components) => _path = Path.Join(components);

    public PathString(Environment.SpecialFolder folder, Environment.SpecialFolderOption option = Environment.SpecialFolderOption.None)
        => _path = Environment.GetFolderPath(folder, option);

    public string AsString => _path ?? string.Empty;

    /// <summary>
    /// The folder holding this path, or <see langword="null"/> at a root.
    /// </summary>
    public PathString? Parent => Path.GetDirectoryName(AsString.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)) is { } parent
        ? new PathString(parent)
        : null;

    public string GetFileName() => Path.GetFileName(AsString);

    /// <summary>
    /// Path.Join never discards the left side, unlike Path.Combine: "a" / "/b" gives "a/b".
    /// </summary>
    public static PathString operator /(PathString left, string right) => new(Path.Join(left.AsString, right));

    public static implicit operator string(PathString path) => path.AsString;
    /// <summary>
    /// A null string converts to a PathString that reads as "".
    /// </summary>
    public static implicit operator PathString(string path) => new(path);

    public bool Equals(PathString other) => Equals(other.AsString);
    /// <summary>
    /// The default instance compares as "", so it equals "" but not a null string.
    /// </summary>
    public bool Equals(string? other) => string.Equals(AsString, other, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    public override bool Equals(object? obj) => obj switch
    {
        PathString path => Equals(path),
        string str => Equals(str),
        _ => false
    };
    /// <summary>
    /// Uses the same rule as Equals, so paths that differ only in case on Windows also hash alike.
    /// </summary>
    public override int GetHashCode() => OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase.GetHashCode(AsString) : AsString.GetHashCode();
    public override string ToString() => AsString;

    public static bool operator ==(PathString left, PathString right) => left.Equals(right);
    public static bool operator !=(PathString left, PathString right) => !left.Equals(right);
    public static bool operator ==(PathString left, string? right) => left.Equals(right);
    public static bool operator !=(PathString left, string? right) => !left.Equals(right);
    public static bool operator ==(string? left, PathString right) => right.Equals(left);
    public static bool operator !=(string? left, PathString right) => !right.Equals(left);
}
