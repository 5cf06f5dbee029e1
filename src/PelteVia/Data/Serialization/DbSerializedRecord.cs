using System.Collections.Concurrent;
using System.Data;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace PelteVia.Data.Serialization;

/// <summary>
/// Cattura lo stato di una riga del database per <i>serializzarla</i> e
/// <i>deserializzarla</i> verso altre applicazioni
/// </summary>
/// <remarks>
/// Il tipo esatto del campo registrato nel <see cref="Fields"/> viene perso. La
/// rappresentazione JSON del campo rimane comunque informativa sul suo tipo
/// </remarks>
public class DbSerializedRecord
{
    /// <summary>
    /// Lazily built JSON view of the fields; volatile so a reader on another thread sees a fully
    /// built object once it is published.
    /// </summary>
    private volatile JsonObject? _asJso;

    /// <summary> Il nome della tabella a cui appartiene questo record </summary>
    public string? Table { get; }

    public IReadOnlyDictionary<string, DbSerializedRecordField> Fields { get; }

    public DbSerializedRecord(string? table, IReadOnlyDictionary<string, DbSerializedRecordField> fields)
    {
        this.Table = table;
        this.Fields = Guard.GetNotNull(fields);
    }

    /// <summary>
    /// ToDictionary throws on two fields with the same ColumnName, so duplicate columns fail at
    /// construction.
    /// </summary>
    public DbSerializedRecord(
        string? table,
        IEnumerable<DbSerializedRecordField> fields)
        : this(table, fields.ToDictionary(f => f.ColumnName, f => f)) { }

    public DbSerializedRecord(
        string? table,
        IDbDataRowSnapshot snapshot,
        JsonSerializerOptions? jsonOptions = null)
        : this(table, FromSnapshot(snapshot, jsonOptions)) { }

    /// <summary>
    /// Il campo identificato dal <see cref="DbSerializedRecordField.ColumnName"/>
    /// indicato
    /// </summary>
    public DbSerializedRecordField this[string columnName]
        => this.Fields[columnName];

    /// <summary>
    /// Deserializza questo <see cref="DbSerializedRecord"/> nel tipo indicato
    /// </summary>
    public T? Deserialize<T>(JsonSerializerOptions? serializerOptions = null) 
        => this.AsJso().Deserialize<T>(serializerOptions);

    /// <summary>
    /// Deserializza il campo indicato con <see cref="DbSerializedRecordField"/> nel
    /// tipo scelto
    /// </summary>
    /// <typeparam name="TValue"> Il tipo dei valori deserializzati </typeparam>
    /// <param name="columnName"> Il campo di cui recuperare il valore </param>
    public TValue? Deserialize<TValue>(string columnName, JsonSerializerOptions? serializerOptions = null)
        => this[columnName].Deserialize<TValue>(serializerOptions);

    public object? TryDeserialize(string columnName, out DbType? dbType)
        => this[columnName].TryDeserialize(out dbType);

    /// <summary>
    /// The table name is JSON-encoded so quotes and escapes stay readable; a null table leaves the
    /// part before the field list empty.
    /// </summary>
    public override string ToString()
        => $"{JsonValue.Create(Table)?.ToJsonString()} ({string.Join(", ", this.Fields.Values)})";

    /// <summary>
    /// Two threads may both build the object at once; each builds the same content from Fields, so
    /// whichever write lands last is equivalent.
    /// </summary>
    private JsonObject AsJso()
    {
        var asJso = this._asJso;

        if (asJso is not null)
            return asJso;

        // Each value keeps its raw JSON element, so the object deserializes with the same shape
        // the fields were captured with.
        asJso = new JsonObject(this.Fields.Select(kvp => new KeyValuePair<string, JsonNode?>(
            kvp.Key,
            JsonValue.Create(kvp.Value.Value))));

        Interlocked.Exchange(ref this._asJso, asJso);

        return asJso;
    }

    private static Dictionary<string, DbSerializedRecordField> FromSnapshot(
        IDbDataRowSnapshot snapshot,
        JsonSerializerOptions? jsonOptions = null)
    {
        Dictionary<string, DbSerializedRecordField> fields = new();

        // DBNull becomes null so it is written as JSON null, which TryDeserialize later turns back
        // into DBNull.
        foreach (var (column, value) in snapshot)
        {
            var json = JsonSerializer.SerializeToElement(
                value is DBNull
                    ? null
                    : value,
                jsonOptions);

            var field = new DbSerializedRecordField(column.ColumnName, json);

            // Add throws if the snapshot repeats a column name.
            fields.Add(field.ColumnName, field);
        }

        return fields;
    }
}
