using System.ComponentModel;
using System.Globalization;
using PelteVia.Linq;

namespace PelteVia;

/// <summary>
/// Extension methods for the <see langword="string"/> type.
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public static class StringExtensions
{
    /// <summary>
    /// Removes the set of ending characters from the end of this string.<br/>
    /// If the character set is empty, this method simply returns the current instance.
    /// </summary>
    /// <param name="str"></param>
    /// <param name="sequences"></param>
    /// <param name="ignoreCase"></param>
    /// <param name="culture"></param>
    /// <returns></returns>
    public static string TrimEndSequences(this string str, IEnumerable<string> sequences, bool ignoreCase, CultureInfo? culture)
    {
        // Only the list itself is checked here. Each element is later passed to EndsWith, which
        // throws ArgumentNullException on a null element.
        if (sequences == null)
            throw new ArgumentNullException(nameof(sequences));

        // Each sequence is tried once, in enumeration order, against the string as already
        // shortened, so order matters: "xab" with {"b", "a"} gives "x", but with {"a", "b"} gives
        // "xa". A repeated suffix is removed only once: "abab" with {"ab"} gives "ab".
        foreach (string sequence in sequences)
        {
            // A null culture makes EndsWith compare with the current culture. An empty sequence
            // always matches and removes nothing, since ^0 keeps the whole string.
            if (str.EndsWith(sequence, ignoreCase, culture))
                str = str[..^sequence.Length];
        }

        // When nothing matched, the same instance passed in is returned.
        return str;
    }

    /// <summary>
    /// Removes the set of ending characters from the end of this string.<br/>
    /// If the character set is empty, this method simply returns the current instance.
    /// </summary>
    /// <param name="str"></param>
    /// <param name="sequences"></param>
    /// <param name="stringComparison"></param>
    /// <returns></returns>
    public static string TrimEndSequences(this string str, IEnumerable<string> sequences, StringComparison? stringComparison = null)
    {
        if (sequences == null)
            throw new ArgumentNullException(nameof(sequences));

        foreach (string sequence in sequences)
        {
            // Without a comparison, EndsWith(string) compares culture-sensitively and
            // case-sensitively under the current culture, not ordinally.
            if (stringComparison != null ? str.EndsWith(sequence, stringComparison.Value) : str.EndsWith(sequence))
                str = str[..^sequence.Length];
        }

        return str;
    }

    /// <summary>
    /// Removes the set of ending characters from the end of this string.<br/>
    /// If the character set is empty, this method simply returns the current instance.
    /// </summary>
    /// <param name="str"></param>
    /// <param name="stringComparison"></param>
    /// <param name="sequences"></param>
    /// <returns></returns>
    public static string TrimEndSequences(this string str, StringComparison stringComparison, params string[] sequences) =>
        TrimEndSequences(str, sequences, stringComparison);

    /// <summary>
    /// Removes the set of ending characters from the end of this string.<br/>
    /// If the character set is empty, this method simply returns the current instance.
    /// </summary>
    /// <param name="str"></param>
    /// <param name="sequences"></param>
    /// <returns></returns>
    public static string TrimEndSequences(this string str, params string[] sequences) =>
        TrimEndSequences(str, sequences, null);

    /// <summary>
    /// Removes the set of initial characters from the start of this string.<br/>
    /// If the character set is empty, this method simply returns the current instance.
    /// </summary>
    /// <param name="str"></param>
    /// <param name="sequences"></param>
    /// <param name="ignoreCase"></param>
    /// <param name="culture"></param>
    /// <returns></returns>
    public static string TrimStartSequences(this string str, IEnumerable<string> sequences, bool ignoreCase, CultureInfo? culture)
    {
        if (sequences == null)
            throw new ArgumentNullException(nameof(sequences));

        // Same rules as the suffix version: one pass, in order, each sequence removed at most
        // once. For example, "abx" with {"a", "b"} gives "x", but with {"b", "a"} gives "bx".
        foreach (string sequence in sequences)
        {
            if (str.StartsWith(sequence, ignoreCase, culture))
                str = str[sequence.Length..];
        }

        return str;
    }

    /// <summary>
    /// Removes the set of initial characters from the start of this string.<br/>
    /// If the character set is empty, this method simply returns the current instance.
    /// </summary>
    /// <param name="str"></param>
    /// <param name="sequences"></param>
    /// <param name="stringComparison"></param>
    /// <returns></returns>
    public static string TrimStartSequences(this string str, IEnumerable<string> sequences, StringComparison? stringComparison = null)
    {
        if (sequences == null)
            throw new ArgumentNullException(nameof(sequences));

        foreach (string sequence in sequences)
        {
            // A null comparison falls back to StartsWith(string), which compares with the current
            // culture, case-sensitively.
            if (stringComparison != null ? str.StartsWith(sequence, stringComparison.Value) : str.StartsWith(sequence))
                str = str[sequence.Length..];
        }

        return str;
    }

    /// <summary>
    /// Removes the set of initial characters from the start of this string.<br/>
    /// If the character set is empty, this method simply returns the current instance.
    /// </summary>
    /// <param name="str"></param>
    /// <param name="stringComparison"></param>
    /// <param name="sequences"></param>
    /// <returns></returns>
    public static string TrimStartSequences(this string str, StringComparison stringComparison, params string[] sequences) =>
        TrimStartSequences(str, sequences, stringComparison);

    /// <summary>
    /// Removes the set of initial characters from the start of this string.<br/>
    /// If the character set is empty, this method simply returns the current instance.
    /// </summary>
    /// <param name="str"></param>
    /// <param name="sequences"></param>
    /// <returns></returns>
    public static string TrimStartSequences(this string str, params string[] sequences) =>
        TrimStartSequences(str, sequences, null);

    /// <summary>
    /// Removes the set of initial characters from the start of this string and then removes the set of ending characters from the end.<br/>
    /// If the character set is empty, this method simply returns the current instance.
    /// </summary>
    /// <param name="str"></param>
    /// <param name="sequences"></param>
    /// <param name="ignoreCase"></param>
    /// <param name="culture"></param>
    /// <returns></returns>
    public static string TrimSequences(this string str, IEnumerable<string> sequences, bool ignoreCase, CultureInfo? culture)
    {
        // The sequences are enumerated twice below, once per side, so they are gathered into a
        // collection first rather than running a lazy source twice.
        IReadOnlyCollection<string> sequencesList = sequences.AsCollection()!;

        // The start is trimmed before the end, and the same sequence may be removed from both
        // sides: "--a--" with {"--"} gives "a".
        str = TrimStartSequences(str, sequencesList, ignoreCase, culture);
        str = TrimEndSequences(str, sequencesList, ignoreCase, culture);

        return str;
    }

    /// <summary>
    /// Removes the set of initial characters from the start of this string and then removes the set of ending characters from the end.<br/>
    /// If the character set is empty, this method simply returns the current instance.
    /// </summary>
    /// <param name="str"></param>
    /// <param name="sequences"></param>
    /// <param name="stringComparison"></param>
    /// <returns></returns>
    public static string TrimSequences(this string str, IEnumerable<string> sequences, StringComparison? stringComparison = null)
    {
        // Same two passes as above. The comparison, or its absence, applies to both sides.
        IReadOnlyCollection<string> sequencesList = sequences.AsCollection()!;

        str = TrimStartSequences(str, sequencesList, stringComparison);
        str = TrimEndSequences(str, sequencesList, stringComparison);

        return str;
    }

    /// <summary>
    /// Removes the set of initial characters from the start of this string and then removes the set of ending characters from the end.<br/>
    /// If the character set is empty, this method simply returns the current instance.
    /// </summary>
    /// <param name="str"></param>
    /// <param name="stringComparison"></param>
    /// <param name="sequences"></param>
    /// <returns></returns>
    public static string TrimSequences(this string str, StringComparison stringComparison, params string[] sequences) =>
        TrimSequences(str, sequences, stringComparison);

    /// <summary>
    /// Removes the set of initial characters from the start of this string and then removes the set of ending characters from the end.<br/>
    /// If the character set is empty, this method simply returns the current instance.
    /// </summary>
    /// <param name="str"></param>
    /// <param name="sequences"></param>
    /// <returns></returns>
    public static string TrimSequences(this string str, params string[] sequences) =>
        TrimSequences(str, sequences, null);

    /// <summary>
    /// Evaluates whether the string is empty; if so, returns <see langword="null"/>; otherwise the string itself.
    /// </summary>
    public static string? Uncoalesce(this string str) => string.IsNullOrEmpty(str) ? null : str;

    /// <summary>
    /// Evaluates whether the string is empty or consists only of white-space characters; if so, returns <see langword="null"/>; otherwise the string itself.
    /// </summary>
    public static string? UncoalesceWhiteSpace(this string str) => string.IsNullOrWhiteSpace(str) ? null : str;
}
