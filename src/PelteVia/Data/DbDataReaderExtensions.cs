/*
 * Reads columns from a DbDataReader by ordinal or name, substituting a fallback for DBNull, and
 * hands row snapshots off to DbDataRowSnapshot. Name-based overloads resolve the ordinal with
 * GetOrdinal on every call and then read by ordinal, and the async methods mirror the sync ones
 * through IsDBNullAsync and GetFieldValueAsync.
 */
using System.Data.Common;
using System.Data.SqlTypes;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;

// ReSharper disable MethodTooLong

namespace PelteVia.Data;

public static class DbDataReaderExtensions
{
    /// <summary>
    /// The DBNull check comes first, so a null column is never read with GetFieldValueAsync at all
    /// and the fallback is returned unchanged.
    /// </summary>
    public static async Task<T> GetNullableFieldValueAsync<T>(this DbDataReader reader, int ordinal, T fallbackValue,
        CancellationToken cancellationToken = default)
    {
        var nullable = await reader.IsDBNullAsync(ordinal, cancellationToken).ConfigureAwait(false);
        if (nullable)
            return fallbackValue;

        var value = await reader.GetFieldValueAsync<T>(ordinal, cancellationToken).ConfigureAwait(false);
        return value;
    }

    public static Task<T> GetNullableFieldValueAsync<T>(this DbDataReader reader, string fieldName, T fallbackValue,
        CancellationToken cancellationToken = default)
    {
        var ordinal = reader.GetOrdinal(fieldName);
        return reader.GetNullableFieldValueAsync(ordinal, fallbackValue, cancellationToken);
    }

    /// <summary>
    /// The fallback is default(T): for int a null column reads as 0 and for a reference type as
    /// null, so a stored zero and a null look alike.
    /// </summary>
    public static Task<T> GetNullableFieldValueAsync<T>(this DbDataReader reader, int ordinal,
        CancellationToken cancellationToken = default) =>
        reader.GetNullableFieldValueAsync(ordinal, default(T)!, cancellationToken);

    public static Task<T> GetNullableFieldValueAsync<T>(this DbDataReader reader, string fieldName,
        CancellationToken cancellationToken = default) =>
        reader.GetNullableFieldValueAsync(fieldName, default(T)!, cancellationToken);

    public static Task<T> GetFieldValueAsync<T>(this DbDataReader reader, string fieldName,
        CancellationToken cancellationToken = default) =>
        reader.GetFieldValueAsync<T>(reader.GetOrdinal(fieldName), cancellationToken);

    /// <summary>
    /// Options are passed by readonly reference to DbDataRowSnapshot.FromReaderAsync, which
    /// performs the actual capture of the current row.
    /// </summary>
    public static Task<DbDataRowSnapshot> TakeRowSnapshotAsync(this DbDataReader reader,
        in DbDataSnapshotOptions options = default,
        CancellationToken cancellationToken = default) =>
        DbDataRowSnapshot.FromReaderAsync(reader, options, cancellationToken);

    [SuppressMessage("ReSharper", "ExplicitCallerInfoArgument")]
    public static Task<DbDataRowSnapshot>
        TakeRowSnapshotAsync(this DbDataReader reader, CancellationToken cancellationToken) =>
        reader.TakeRowSnapshotAsync(default, cancellationToken);

    /// <summary>
    /// NotNullIfNotNull tells nullable analysis that a non-null fallback gives a non-null result.
    /// </summary>
    [return: NotNullIfNotNull(nameof(fallbackValue))]
    public static T? GetNullableFieldValue<T>(this DbDataReader reader, int ordinal, T? fallbackValue = default) =>
        reader.IsDBNull(ordinal) ? fallbackValue : reader.GetFieldValue<T>(ordinal);

    [return: NotNullIfNotNull(nameof(fallbackValue))]
    public static T? GetNullableFieldValue<T>(this DbDataReader reader, string fieldName, T? fallbackValue = default)
    {
        var ordinal = reader.GetOrdinal(fieldName);
        return reader.IsDBNull(ordinal) ? fallbackValue : reader.GetFieldValue<T>(ordinal);
    }

    public static T GetFieldValue<T>(this DbDataReader reader, string fieldName) =>
        reader.GetFieldValue<T>(reader.GetOrdinal(fieldName));

    public static DbDataRowSnapshot TakeRowSnapshot(this DbDataReader reader,
        in DbDataSnapshotOptions options = default) =>
        DbDataRowSnapshot.FromReader(reader, in options);
}
