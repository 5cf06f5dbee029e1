/*
 * Projects flat INI entries, keyed by IniValueKey, into their distinct section names or into the
 * entry keys of one section.
 */
using System.ComponentModel;

namespace PelteVia.Formats.Ini;

[EditorBrowsable(EditorBrowsableState.Never)]
public static class IniEntriesExtensions
{
    public static IEnumerable<string> GetSectionNames(this IEnumerable<KeyValuePair<IniValueKey, string>> entries)
        => entries.Select(kvp => kvp.Key.Section).Distinct();

    /// <summary>
    /// The section match uses string ==, so it is ordinal and case-sensitive, and duplicate keys in
    /// the input are not removed.
    /// </summary>
    public static IEnumerable<string> GetKeys(this IEnumerable<KeyValuePair<IniValueKey, string>> entries,
        string sectionName)
        => entries.Where(kvp => kvp.Key.Section == sectionName).Select(kvp =>
            kvp.Key.EntryKey);
}
