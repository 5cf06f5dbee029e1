using System.Collections;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;

namespace PelteVia.Data;

/// <summary>
/// Un'istantanea di una riga.
/// </summary>
public interface IDbDataRowSnapshot
    : IReadOnlyList<KeyValuePair<DbColumn, object?>>
    , IEquatable<IEnumerable<KeyValuePair<DbColumn, object?>>>
    , IEquatable<IEnumerable<object?>>
{
    /// <summary>
    /// Valori come le <see cref="DbColumn"/> e i valori di questo <see cref="IDbDataRowSnapshot" />
    /// </summary>
    IReadOnlyList<KeyValuePair<DbColumn, object?>> Pairs => this;

    /// <summary>
    /// Restituisce un'istanza tipizzata di <see cref="IDictionary{TKey,TValue}" />.
    /// </summary>
    IDbDataRowSnapshotDictionary AsDictionary();

    /// <summary>
    /// Restituito da <see cref="DbDataReader.GetColumnSchema" />.
    /// </summary>
    IReadOnlyList<DbColumn> Columns { get; }

    /// <summary>
    /// Limita le <see cref="DbColumn" /> dalle <see cref="KeyValuePair{TKey,TValue}"/> di questa istanza.
    /// </summary>
    IReadOnlyList<object?> Values { get; }

    /// <summary>
    /// Ordinal is the position in this snapshot, which after filtering may differ from the reader's
    /// column ordinal.
    /// </summary>
    object? this[int ordinal] { get; }
    /// <summary>
    /// Lookup goes through AsDictionary, so it uses the configured name comparer. It throws for
    /// snapshots taken with OnlyOrdinal.
    /// </summary>
    object? this[string columnName] { get; }

    /// <inheritdoc cref="IReadOnlyDictionary{TKey,TValue}.TryGetValue" />
    bool TryGetValue(string columnName, [NotNullWhen(true)] out object? result);
}
