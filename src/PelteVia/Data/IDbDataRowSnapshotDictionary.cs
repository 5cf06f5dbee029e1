using System.Data.Common;
using System.Diagnostics.CodeAnalysis;

namespace PelteVia.Data;

/// <summary>
/// A dictionary over columns of a database data snapshot.
/// </summary>
/// <remarks>
/// Do <b>not</b> retain instances; access may yield in errors if not externally regulated.
/// </remarks>
/// <see cref="IDbDataRowSnapshot"/>
/// <see cref="DbColumn"/>
public interface IDbDataRowSnapshotDictionary : IReadOnlyDictionary<DbColumn, object?>
{
    /// <summary>
    /// Verifies the content of any of the data has a column of given name.
    /// </summary>
    /// <param name="columnName">Name to find a column for.</param>
    /// <returns>Whether a column exists.</returns>
    bool ContainsKey(string columnName);

    /// <summary>
    /// Tries to find the value of the data for a column of given name.
    /// </summary>
    /// <param name="columnName">Name to find a column for.</param>
    /// <param name="value">Value of the column or <see langword="null"/> if not found/nullable.</param>
    /// <returns>Whether the column was found.</returns>
    bool TryGetValue(string columnName, [NotNullWhen(true)] out object? value);

    /// <inheritdoc cref="IReadOnlyDictionary{TKey,TValue}.this"/>
    object? this[string columnName] { get; }
}
