/*
 * Identifies an INI entry by section and entry key, compared with ordinal case-insensitive rules.
 */
using System.Diagnostics;


namespace PelteVia.Formats.Ini;


[ DebuggerDisplay( "{ToString()}" ) ]
public readonly record struct IniValueKey( string Section, string EntryKey ) : IEquatable<IniValueKey>
{
    public static StringComparer StringComparer => StringComparer.OrdinalIgnoreCase;


    public bool Equals( IniValueKey other )
    {
        // A null Section equals only another null Section, while the hash treats
        // null as empty.
        return
            StringComparer.Equals( Section,  other.Section ) &&
            StringComparer.Equals( EntryKey, other.EntryKey ) ;
    }
    /// <summary>
    /// Null parts hash as empty, so equal keys hash alike.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine( StringComparer.GetHashCode(Section??string.Empty), StringComparer.GetHashCode( EntryKey ?? string.Empty ) );

    /// <summary>
    /// A null section prints as the bare key; otherwise the form is, for example, "[db] host".
    /// </summary>
    public override string? ToString() => this.Section is null ? this.EntryKey : $"[{this.Section}] {this.EntryKey}";
}
