/*
 * Captures one row of a DbDataReader as an immutable list of column/value pairs and exposes it by
 * ordinal, by column name, as column-only or value-only views, and as text. FromReader and
 * FromReaderAsync merge the caller's options with defaults registered for the reader type. They
 * build column metadata for the chosen schema mode, apply the optional column filter, read each
 * kept value at its original reader ordinal, and pass the pairs through the optional row selector.
 * The constructor wraps the pairs in struct views that read through the parent and defers the
 * name-keyed dictionary behind a Lazy. In OnlyOrdinal mode, name-based access throws on first use.
 */
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using PelteVia.Data.Internals;
using PelteVia.Linq;

namespace PelteVia.Data;

/// <summary>
/// Fornisce un'istantanea di un'istanza di <see cref="DbDataRecord" />
/// </summary>
[DebuggerDisplay("{ToString()}")]
public class DbDataRowSnapshot
    : IDbDataRowSnapshot
    , IEquatable<IEnumerable<KeyValuePair<DbColumn, object?>>>
    , IEquatable<IEnumerable<object?>>
{
    /// <summary>
    /// The caller's list is stored as given, and every view, indexer and enumerator reads from it.
    /// </summary>
    private readonly IReadOnlyList<KeyValuePair<DbColumn, object?>> _pairs;
    /// <summary>
    /// The dictionary is built on the first AsDictionary call, so snapshots accessed only by
    /// ordinal never pay for hashing column names.
    /// </summary>
    private readonly Lazy<SnapshotDictionary> _asDict;
    private readonly Lazy<string> _asString;

    /// <summary>
    /// Valori come le <see cref="KeyValuePair{TKey,TValue}" /> <see cref="DbColumn" /> e i valori di questa istantanea per riga.
    /// </summary>
    public IReadOnlyList<KeyValuePair<DbColumn, object?>> Pairs => this;
    /// <inheritdoc />
    public IReadOnlyList<DbColumn> Columns { get; }
    /// <inheritdoc />
    public IReadOnlyList<object?> Values { get; }

    /// <summary>
    /// Inizializza una nuova istanza di <see cref="DbDataRowSnapshot"/>
    /// </summary>
    /// <param name="pairs">Le coppie <see cref="DbColumn" />/il valore</param>
    /// <param name="options">Opzioni di configurazione</param>
    public DbDataRowSnapshot(IReadOnlyList<KeyValuePair<DbColumn, object?>> pairs, in DbDataSnapshotOptions options)
    {
        _pairs = pairs;
        // These struct views hold only a back-reference. Storing them in interface-typed
        // properties boxes them once, and they copy nothing.
        Columns = new SnapColumns(this);
        Values = new SnapValues(this);

        // Ordinal-only columns carry no usable names, so the dictionary factory throws instead of
        // building. The string form lists only values, e.g. "[1, abc]".
        if (options.SchemaMode == DbDataSnapshotSchemaMode.OnlyOrdinal)
        {
            _asDict = new(() => throw InsufficientSchemaForDict());
            _asString = new(() => $"[{string.Join(", ", Values)}]");
            return;
        }

        // The fallback comparer is case-sensitive, so "Id" and "ID" become distinct keys unless a
        // comparer is supplied directly or through reader-type defaults.
        var comparer = options.ColumnNameComparer ?? StringComparer.InvariantCulture;
        _asDict = new(() => new SnapshotDictionary(this, comparer));
        // Unlike the OnlyOrdinal branch, this concatenation runs in the constructor. Two pairs
        // Id=1 and Name=abc give "(Id = 1, Name = abc)".
        _asString = new("(" + string.Join(", ", _pairs.Select(kvp => $"{kvp.Key.ColumnName} = {kvp.Value}")) + ")");
    }

    /// <summary>
    /// Genera un'istantanza per riga da un'istanza di <see cref="DbDataReader" />
    /// </summary>
    /// <param name="reader">Il reader da campionare</param>
    /// <param name="options">Opzioni di configurazione</param>
    /// <returns>Un'istanza di <see cref="IDbDataRowSnapshot" />.</returns>
    /// <exception cref="ArgumentException"></exception>
    public static DbDataRowSnapshot FromReader(DbDataReader reader, in DbDataSnapshotOptions options = default)
    {
        // Only SchemaMode and ColumnNameComparer are filled from defaults, searched on the
        // reader's type and then its base types. SchemaFilter and RowSelector come from the caller
        // unchanged.
        var readerOptions = DbDataSnapshotOptions.GetOptions(reader, options);
        // Minimal and OnlyOrdinal derive columns from the reader itself. Any other mode, including
        // null, asks the provider for its full column schema.
        var cols = readerOptions.SchemaMode switch
        {
            DbDataSnapshotSchemaMode.Minimal => DbDataSnapshotColumn.CreateMinimal(reader),
            DbDataSnapshotSchemaMode.OnlyOrdinal => DbDataSnapshotColumn.CreateOnlyOrdinals(reader),
            _ => reader.GetColumnSchema().AsArray(),
        };

        // Position i in the provider schema is used as reader ordinal i, so a provider schema
        // whose length differs from FieldCount is rejected. For example, 3 entries for 4 fields
        // throws.
        if (readerOptions.SchemaMode is not (DbDataSnapshotSchemaMode.Minimal or DbDataSnapshotSchemaMode.OnlyOrdinal) && cols.Length != reader.FieldCount)
            throw InvalidReaderSchema(reader, cols);

        // The index is paired before filtering so kept columns still read from their real ordinal.
        // If the filter drops column 0, the first stored pair reads ordinal 1.
        var items = cols
            .Select((col, i) => (Column: col, ReaderIndex: i))
            .Where(col => readerOptions.SchemaFilter?.Invoke(col.Column) ?? true)
            .ToArray();

        var dbValues = new KeyValuePair<DbColumn, object?>[items.Length];
        for (var i = 0; i < items.Length; i++)
        {
            var (col, readerIndex) = items[i];
            dbValues[i] = new(col, reader.GetValue(readerIndex));
        }

        // The selector receives the filtered pairs and may reorder, drop or add entries. Its
        // result fully replaces them, and without a selector the filtered array is used as is.
        var rowValues = readerOptions.RowSelector?.Invoke(dbValues).AsArray() ?? dbValues;
        // The resolved options are passed so the constructor sees the merged schema mode and
        // comparer rather than the caller's possibly null ones.
        return new(rowValues, readerOptions);
    }

    /// <summary>
    /// Versione asincrona di <see cref="FromReader" />
    /// </summary>
    /// <param name="reader">Il lettore da campionare</param>
    /// <param name="options">Opzioni di configurazione</param>
    /// <param name="cancellationToken">Token di annullamento</param>
    /// <returns>Un'istanza di <see cref="IDbDataRowSnapshot"></see>.</returns>
    public static async Task<DbDataRowSnapshot> FromReaderAsync(DbDataReader reader, DbDataSnapshotOptions options = default, CancellationToken cancellationToken = default)
    {
        var readerOptions = DbDataSnapshotOptions.GetOptions(reader, options);
        // Same column resolution as FromReader, except the full schema is fetched asynchronously
        // with the cancellation token.
        DbColumn[] cols = readerOptions.SchemaMode switch
        {
            DbDataSnapshotSchemaMode.Minimal => DbDataSnapshotColumn.CreateMinimal(reader),
            DbDataSnapshotSchemaMode.OnlyOrdinal => DbDataSnapshotColumn.CreateOnlyOrdinals(reader),
            _ => (await reader.GetColumnSchemaAsync(cancellationToken).ConfigureAwait(false)).AsArray()
                
        };

        // Same length check as the synchronous path, and for the same ordinal-mapping reason.
        if (readerOptions.SchemaMode is not (DbDataSnapshotSchemaMode.Minimal or DbDataSnapshotSchemaMode.OnlyOrdinal) && cols.Length != reader.FieldCount)
            throw InvalidReaderSchema(reader, cols);

        var items = cols
            .Select((col, i) => (Column: col, ReaderIndex: i))
            .Where(col => readerOptions.SchemaFilter?.Invoke(col.Column) ?? true)
            .ToArray();

        var pairs = new KeyValuePair<DbColumn, object?>[items.Length];
        for (var i = 0; i < items.Length; i++)
        {
            var (col, readerIndex) = items[i];
            // Values are awaited one at a time in column order, and cancellation can stop the row
            // part-way, in which case no snapshot is returned.
            object? value = await reader.GetFieldValueAsync<object?>(readerIndex, cancellationToken).ConfigureAwait(false);
            pairs[i] = new(col, value);
        }

        var rowValues = readerOptions.RowSelector?.Invoke(pairs).AsArray() ?? pairs;
        return new DbDataRowSnapshot(rowValues, readerOptions);
    }

    /// <inheritdoc />
    public IDbDataRowSnapshotDictionary AsDictionary() => _asDict.Value;

    /// <inheritdoc />
    public int Count => _pairs.Count;
    /// <inheritdoc />
    public IEnumerator<KeyValuePair<DbColumn, object?>> GetEnumerator() => _pairs.GetEnumerator();
    /// <summary>
    /// The non-generic enumerator delegates to the typed one so both yield the same pairs.
    /// </summary>
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <inheritdoc />
    public object? this[int ordinal] => _pairs[ordinal].Value;
    /// <summary>
    /// The list interface indexer returns the whole pair, while the public ordinal indexer above
    /// returns only the value.
    /// </summary>
    KeyValuePair<DbColumn, object?> IReadOnlyList<KeyValuePair<DbColumn, object?>>.this[int index] => _pairs[index];

    /// <inheritdoc />
    public object? this[string columnName] => AsDictionary()[columnName];

    /// <inheritdoc />
    public bool TryGetValue(string columnName, [NotNullWhen(true)] out object? result) => AsDictionary().TryGetValue(columnName, out result);
    /// <inheritdoc />
    public bool Equals(IEnumerable<KeyValuePair<DbColumn, object?>>? other) => other is not null && _pairs.SequenceEqual(other);
    /// <inheritdoc />
    public bool Equals(IEnumerable<object?>? other) => other is not null && Values.SequenceEqual(other);

    /// <inheritdoc />
    public override string ToString() => _asString.Value;

    /// <summary>
    /// The exception is built here and thrown by the caller, so both reader paths share one
    /// message.
    /// </summary>
    private static ArgumentException InvalidReaderSchema(DbDataReader reader, DbColumn[] schema)
    {
        return new(
            $"L'istanza {reader} ha restituito uno schema (#{schema.Length}) non corrispondente al numero di campi (#{reader.FieldCount}).",
            nameof(reader));
    }

    /// <summary>
    /// This is used as the Lazy factory in OnlyOrdinal mode, so it surfaces on the first
    /// dictionary, name-indexer or TryGetValue access.
    /// </summary>
    private static InvalidOperationException InsufficientSchemaForDict()
    {
        return new("Questa snapshot non può essere convertita a IDbDataRowSnapshot poiché inizializzata con SchemaMode = OnlyOrdinal.");
    }

    /// <summary>
    /// This read-only view maps each parent pair to its key, following the parent's count and
    /// order.
    /// </summary>
    private readonly struct SnapColumns : IReadOnlyList<DbColumn>
    {
        private readonly DbDataRowSnapshot _parent;

        public SnapColumns(DbDataRowSnapshot parent)
        {
            _parent = parent;
        }

        public int Count => _parent.Count;

        /// <summary>
        /// Access goes through Pairs, which is the parent itself, so the index is checked by the
        /// underlying list.
        /// </summary>
        public DbColumn this[int index] => _parent.Pairs[index].Key;
        public IEnumerator<DbColumn> GetEnumerator() => _parent.Select(kvp => kvp.Key).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// This view maps each pair to its value and goes through the parent's ordinal indexer.
    /// </summary>
    private readonly struct SnapValues : IReadOnlyList<object?>
    {
        private readonly DbDataRowSnapshot _parent;

        public SnapValues(DbDataRowSnapshot parent)
        {
            _parent = parent;
        }

        public int Count => _parent.Count;
        public object? this[int index] => _parent[index];
        public IEnumerator<object?> GetEnumerator() => _parent.Select(kvp => kvp.Value).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// This name-keyed map is built once from the parent's pairs using the resolved comparer.
    /// </summary>
    private readonly struct SnapshotDictionary : IDbDataRowSnapshotDictionary
    {
        private readonly DbDataRowSnapshot _parent;
        private readonly Dictionary<string, object?> _pairsByColumn;

        public SnapshotDictionary(DbDataRowSnapshot parent, StringComparer columnNameComparer)
        {
            _parent = parent;
            _pairsByColumn = new(columnNameComparer);

            // When two columns share a name under the comparer, the later value overwrites the
            // earlier one. Two "Id" columns keep the second value.
            foreach (var (dbColumn, value) in parent)
                _pairsByColumn[dbColumn.ColumnName] = value;
        }

        /// <summary>
        /// Because of that overwrite, this count can be smaller than the parent's.
        /// </summary>
        public int Count => _pairsByColumn.Count;

        /// <summary>
        /// Lookup by DbColumn uses only its name, so any column object with a matching name
        /// matches.
        /// </summary>
        public bool ContainsKey(DbColumn column) => _pairsByColumn.ContainsKey(column.ColumnName);
        public bool ContainsKey(string columnName) => _pairsByColumn.ContainsKey(columnName);
        public bool TryGetValue(string columnName, [NotNullWhen(true)] out object? value) => _pairsByColumn.TryGetValue(columnName, out value);
        public bool TryGetValue(DbColumn column, [NotNullWhen(true)] out object? value) => _pairsByColumn.TryGetValue(Guard.GetNotNull(column, nameof(column)).ColumnName, out value);

        /// <summary>
        /// A name not present throws KeyNotFoundException from the underlying dictionary, and
        /// TryGetValue is the non-throwing route.
        /// </summary>
        public object? this[string columnName] => _pairsByColumn[Guard.GetNotNull(columnName, nameof(columnName))];
        public object? this[DbColumn column] => _pairsByColumn[Guard.GetNotNull(column, nameof(column)).ColumnName];

        /// <summary>
        /// Keys, Values and enumeration come from the parent's pairs rather than the name map, so
        /// they keep the parent's order and length.
        /// </summary>
        IEnumerable<DbColumn> IReadOnlyDictionary<DbColumn, object?>.Keys => _parent.Columns;
        IEnumerable<object?> IReadOnlyDictionary<DbColumn, object?>.Values => _parent.Values;

        public IEnumerator<KeyValuePair<DbColumn, object?>> GetEnumerator() => _parent.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
