/*
 * Provides a COUNT(*) wrapper for SELECT text and one shared empty DataTable.
 */
using PelteVia.Collections;
using System.Data;
using System.Data.SqlTypes;

namespace PelteVia.Data.Internals;

/// <summary>
/// Helper methods for database access.
/// </summary>
public static class DbHelpers
{
    /// <summary>
    /// For example, "SELECT a FROM t;" becomes "SELECT COUNT(*) FROM (SELECT a FROM t);" because
    /// trailing semicolons are trimmed before wrapping.
    /// </summary>
    public static string DefaultSqlCount(string sqlSelect) => $"SELECT COUNT(*) FROM ({sqlSelect.TrimEnd(';')});";

    internal static readonly DataTable EmptyTable = new();
}
