/*
 * Holds one column of a serialized row as a name, an optional DbType and a raw JsonElement, and
 * turns that element back into a database value. TryDeserialize takes the DbType from ColumnType
 * when set, otherwise from the JSON value kind, then reads the element with the matching
 * JsonElement getter. Numbers without a declared type go through InferNumberDbType, which picks
 * the first of Int32, Int64, UInt64 and Decimal that holds the number and hands the value back
 * directly through SetDbValue.
 */
using System.Data;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace PelteVia.Data.Serialization;

/// <summary>
/// Rappresenta il singolo campo all'interno di un <see cref="DbSerializedRecord"/>
/// </summary>
/// <remarks>
/// Il tipo esatto del campo viene perso nel momento in cui viene lavorato qui.
/// Rimane comunque visibile in <see cref="Value"/> l'inferenza del suo tipo,
/// considerando che si hanno abbastanza tipi primitivi nell'implementazione di
/// <see cref="JsonSerializer"/>
/// </remarks>
public class DbSerializedRecordField
{
    public DbSerializedRecordField(string columnName, JsonElement value)
    {
        this.ColumnName = columnName;
        this.Value = value;
    }

    /// <summary>
    /// The name is not written to JSON; DbSerializedRecord keys its Fields dictionary by this name
    /// instead.
    /// </summary>
    [JsonIgnore]
    public string ColumnName { get; internal set; }
    /// <summary>
    /// When set, this replaces the type inference in TryDeserialize; it is left out of JSON when
    /// null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DbType? ColumnType { get; init; }
    public JsonElement Value { get; init; }

    /// <summary>
    /// Returns a value ready for the database and reports the DbType used, or returns null with a
    /// null dbType for arrays and objects that have no declared ColumnType.
    /// </summary>
    public virtual object? TryDeserialize(out DbType? dbType)
    {
        // A base64 string is tried first; otherwise every array element must fit a byte, so [1, 2,
        // 300] throws FormatException on 300.
        static object GetBinaryValue(JsonElement jse)
        {
            if (jse.ValueKind == JsonValueKind.String && jse.TryGetBytesFromBase64(out var bytes))
                return bytes;

            if (jse.ValueKind != JsonValueKind.Array)
                throw new FormatException($"Valore blob non supportato: {jse.GetRawText()}");

            bytes = new byte[jse.GetArrayLength()];

            using var jseEnumerator = jse.EnumerateArray();

            for (int i = 0; i < bytes.Length; i++)
                if (jseEnumerator.MoveNext())
                {
                    if (!jseEnumerator.Current.TryGetByte(out bytes[i]))
                        throw new FormatException($"Valore non convertibile a byte: {jseEnumerator.Current.GetRawText()}");
                }
                else
                    throw new IndexOutOfRangeException($"Previsti {bytes.Length} byte, letti {i}.");

            if (jseEnumerator.MoveNext())
                throw new IndexOutOfRangeException($"Previsti {bytes.Length} byte.");

            return bytes;
        }

        // Holds a value already produced during inference (DBNull for JSON null, the parsed number
        // for numbers), so those cases return before the second switch.
        object? dbNullValue = null;

        // Without ColumnType, 42 gives Int32 and the boxed int 42, 3000000000 gives Int64, 1.5
        // gives Decimal, null gives Object with DBNull.Value, and "abc" gives String.
        dbType = this.ColumnType
            ?? this.Value.ValueKind switch
            {
                JsonValueKind.Null  => SetDbValue(out dbNullValue, DbType.Object, DBNull.Value),
                JsonValueKind.String    => DbType.String,
                JsonValueKind.Number    => InferNumberDbType(out dbNullValue, this.Value),
                JsonValueKind.True      => DbType.Boolean,
                JsonValueKind.False     => DbType.Boolean,
                _   => null,
            };

        if (dbNullValue is not null) return dbNullValue;

        if (!dbType.HasValue) return null;

        // Text types fall back to an empty string when GetString returns null, and Date keeps only
        // the date part; types with no arm, such as Object, give DBNull.Value for a JSON null and
        // null otherwise.
        object? value
            = dbType switch
            {
                DbType.AnsiString   => this.Value.GetString() ?? string.Empty,
                DbType.Binary   => GetBinaryValue(this.Value),
                DbType.Byte     => this.Value.GetByte(),
                DbType.Boolean  => this.Value.GetBoolean(),
                DbType.Currency => this.Value.GetDecimal(),
                DbType.Date     => this.Value.GetDateTime().Date,
                DbType.DateTime => this.Value.GetDateTime(),
                DbType.Decimal  => this.Value.GetDecimal(),
                DbType.Double   => this.Value.GetDouble(),
                DbType.Guid     => this.Value.GetGuid(),
                DbType.Int16    => this.Value.GetInt16(),
                DbType.Int32    => this.Value.GetInt32(),
                DbType.Int64    => this.Value.GetInt64(),
                DbType.SByte    => this.Value.GetSByte(),
                DbType.Single   => this.Value.GetSingle(),
                DbType.String   => this.Value.GetString() ?? string.Empty,
                DbType.Time     => this.Value.GetDateTime(),
                DbType.UInt16   => this.Value.GetUInt16(),
                DbType.UInt32   => this.Value.GetUInt32(),
                DbType.UInt64   => this.Value.GetUInt64(),
                DbType.VarNumeric   => GetVarNumericValue(out dbType, this.Value),
                DbType.AnsiStringFixedLength    => this.Value.GetString() ?? string.Empty,
                DbType.StringFixedLength    => this.Value.GetString() ?? string.Empty,
                DbType.Xml  => this.Value.GetString() ?? string.Empty,
                DbType.DateTime2    => this.Value.GetDateTime(),
                DbType.DateTimeOffset   => this.Value.GetDateTimeOffset(),
                _   => this.Value.ValueKind is JsonValueKind.Null ? DBNull.Value : null
            };

        return value;
    }

    /// <summary>
    /// The target type alone decides how the raw element is read; ColumnType plays no part here.
    /// </summary>
    public virtual TValue? Deserialize<TValue>(JsonSerializerOptions jsonOptions)
        => JsonSerializer.Deserialize<TValue>(this.Value, jsonOptions);

    /// <summary>
    /// Produces "Id" = 5, or "Id" = Int32(5) when ColumnType is set; the name is JSON-quoted and
    /// escaped.
    /// </summary>
    public override string ToString()
    {
        var columnName = JsonValue.Create(this.ColumnName)?.ToJsonString();
        var value = this.Value.GetRawText();

        return this.ColumnType is null
            ? $"{columnName} = {value}"
            : $"{columnName} = {this.ColumnType:G}({value})";
    }

    /// <summary>
    /// The first type that holds the number wins: 255 is Int32, -5000000000 is Int64,
    /// 10000000000000000000 is above Int64 and becomes UInt64, and 0.5 falls to Decimal; numbers
    /// beyond decimal's range throw FormatException.
    /// </summary>
    internal static DbType InferNumberDbType(out object? dbValue, JsonElement jse)
    {
        if (jse.TryGetInt32(out var int32Value))
            return SetDbValue(out dbValue, DbType.Int32, int32Value);

        if (jse.TryGetInt64(out var int64Value))
            return SetDbValue(out dbValue, DbType.Int64, int64Value);

        if (jse.TryGetUInt64(out var uint64Value))
            return SetDbValue(out dbValue, DbType.UInt64, uint64Value);

        if (jse.TryGetDecimal(out var decimalValue))
            return SetDbValue(out dbValue, DbType.Decimal, decimalValue);

        throw new FormatException($"Valore numerico non supportato: {jse.GetRawText()}");
    }

    /// <summary>
    /// For VarNumeric, replaces the caller's DbType with the inferred concrete type; the value is
    /// not null because inference either sets it or throws.
    /// </summary>
    internal static object GetVarNumericValue(out DbType? type, JsonElement jse)
    {
        type = InferNumberDbType(out var value, jse);
        return value!;
    }

    /// <summary>
    /// Accepts a base64 string, or an array whose count must match the bytes read, so [0, 255]
    /// gives two bytes.
    /// </summary>
    internal static object GetBinaryValue(JsonElement jse)
    {
        if (jse.ValueKind == JsonValueKind.String && jse.TryGetBytesFromBase64(out var bytes))
            return bytes;

        if (jse.ValueKind != JsonValueKind.Array)
            throw new FormatException($"Valore blob non supportato: {jse.GetRawText()}");

        bytes = new byte[jse.GetArrayLength()];

        using var jseEnumerator = jse.EnumerateArray();

        for (int i = 0; i < bytes.Length; i++)
            if (jseEnumerator.MoveNext())
            {
                if (!jseEnumerator.Current.TryGetByte(out bytes[i]))
                    throw new FormatException($"Valore non convertibile a byte: {jseEnumerator.Current.GetRawText()}");
            }
            else
                throw new IndexOutOfRangeException($"Previsti {bytes.Length} byte, letti {i}.");

        if (jseEnumerator.MoveNext())
            throw new IndexOutOfRangeException($"Previsti {bytes.Length} byte.");

        return bytes;
    }

    /// <summary>
    /// Lets a switch arm store a value and yield its DbType in one expression.
    /// </summary>
    internal static DbType SetDbValue(out object? dbValue, DbType type, object? value)
    {
        dbValue = value;
        return type;
    }
}
