using PelteVia.Linq;
using System.ComponentModel;

namespace PelteVia.Data.Migration.Internals;

/// <summary>
/// PelteVia.Data internal extensions for database migrations.
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
internal static class DbMigrationExtensions
{
    /// <summary>
    /// Source of the definition whether it is a migration or a result.
    /// </summary>
    public static string GetActorString(this IDbMigrationDefinition migration) =>
        migration.Actor ?? migration.GetType().Assembly.ToString()!;

    /// <summary>
    /// Stringifies a series of migration versions using two-letter arrows.
    /// </summary>
    public static string ToPathString<TMigration>(this IEnumerable<TMigration> migrations)
        where TMigration : IDbMigrationDefinition
    {
        // Materialized once so Count, First and the Select pass enumerate the source only a single
        // time. The path is the first migration's initial version (or "<Null>") followed by each
        // final version, and Distinct drops repeated steps, so 1->2 and 2->3 render as "1 -> 2 ->
        // 3". An empty sequence yields an empty string.
        var collection = migrations.AsCollection();
        return collection.Count <= 0
            ? string.Empty
            : string.Join(" -> ", collection
                .Select(m => m.FinalVersion.ToString())
                .Prepend((collection.First().InitialVersion?.ToString()) ?? "<Null>")
                .Distinct());
    }

}
