/*
 * Holds a value as raw bytes with a kind tag that says how to read them back. Text is stored as
 * UTF-8, long and double through BitConverter in machine byte order, and JSON nodes and elements
 * as UTF-8 JSON. Capture picks an encoding from the runtime type. AsString, AsLong and AsDouble
 * decode according to the kind and return null for kinds they do not handle, and ToString falls
 * back to hex.
 */
namespace PelteVia.Extensions.Logging.Relational.Format;

using System.Globalization;
using System.Text.Json;
using PelteVia.Linq;

public readonly record struct BinaryData(IEnumerable<byte>? Data, BinaryDataKind DataKind = BinaryDataKind.Binary)
{
    /// <summary>
    /// Shared JSON literals: a null node or element, and any bool passed to Capture, reuse these
    /// byte arrays instead of serializing again.
    /// </summary>
    private static readonly BinaryData JsNull = new BinaryData("null") { DataKind = BinaryDataKind.Utf8Json };
    private static readonly BinaryData JsTrue = new BinaryData("true") { DataKind = BinaryDataKind.Utf8Json };
    private static readonly BinaryData JsFalse = new BinaryData("false") { DataKind = BinaryDataKind.Utf8Json };

    public BinaryData(string text)
            : this(System.Text.Encoding.UTF8.GetBytes(text), BinaryDataKind.Utf8Text)
    { }

    public BinaryData(long integer)
            : this(BitConverter.GetBytes(integer), BinaryDataKind.Int64)
    { }

    public BinaryData(double numeric)
            : this(BitConverter.GetBytes(numeric), BinaryDataKind.Double)
    { }

    /// <summary>
    /// Data starts null and is always assigned below, either to the shared "null" literal bytes or
    /// to the serialized output.
    /// </summary>
    public BinaryData(System.Text.Json.Nodes.JsonNode? jsn, JsonSerializerOptions serializerOptions, JsonWriterOptions writerOptions)
            : this(Data: null!, DataKind: BinaryDataKind.Utf8Json)
    {
        if (jsn is not { })
        {
            Data = JsNull.Data;
            return;
        }

        using var mem = new MemoryStream();
        using var wtr = new Utf8JsonWriter(mem, options: writerOptions);
        // When serializerOptions is null, serialization uses JsonSerializerOptions.Default.
        jsn.WriteTo(wtr, options: serializerOptions ?? JsonSerializerOptions.Default);
        wtr.Flush();
        Data = mem.ToArray();
    }

    public BinaryData(System.Text.Json.Nodes.JsonNode? jsn, JsonSerializerOptions? serializerOptions = null)
            : this(jsn, serializerOptions, writerOptions: new JsonWriterOptions {
                Indented = serializerOptions?.WriteIndented == true,
                SkipValidation = true // 'jsn' might be an invalid instance for the schema, but should anyway be serialized as is or throw an exception
            })
    { }

    /// <summary>
    /// Null, true and false reuse the cached literal bytes. Every other kind, including numbers and
    /// strings, goes through a Utf8JsonWriter that uses writerOptions, which default to compact
    /// output.
    /// </summary>
    public BinaryData(JsonElement jse, JsonWriterOptions writerOptions = default)
            : this(Data: Array.Empty<byte>(), DataKind: BinaryDataKind.Utf8Json)
    {
        switch (jse.ValueKind)
        {
            case JsonValueKind.Null:
                Data = JsNull.Data;
                break;
            case JsonValueKind.True:
                Data = JsTrue.Data;
                break;
            case JsonValueKind.False:
                Data = JsFalse.Data;
                break;
            default:
                using (var mem = new MemoryStream())
                using (var wtr = new Utf8JsonWriter(mem, options: writerOptions))
                {
                    jse.WriteTo(wtr);
                    wtr.Flush();
                    Data = mem.ToArray();
                }
                break;
        }
    }

    /// <summary>
    /// Integers become Int64 (a ulong past long.MaxValue, Double), the other numbers Double, bools the
    /// shared JSON literals; anything else its invariant text.
    /// </summary>
    public static BinaryData Capture(object value) => value switch
    {
        bool b => b ? JsTrue : JsFalse,
        sbyte or short or int or long or byte or ushort or uint => new BinaryData(Convert.ToInt64(value)),
        ulong u when u <= long.MaxValue => new BinaryData((long)u),
        float or double or decimal or ulong => new BinaryData(Convert.ToDouble(value, CultureInfo.InvariantCulture)),
        _ => new BinaryData(Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty),
    };

    /// <summary>
    /// Only Utf8Text, Double and Int64 decode to a string; Binary and Utf8Json give null, so
    /// ToString shows those as hex.
    /// </summary>
    public string? AsString() => this.Data is not { } data ? null : this.DataKind
        switch
        {
            BinaryDataKind.Utf8Text => System.Text.Encoding.UTF8.GetString(data.AsArray()),
            BinaryDataKind.Double => BitConverter.ToDouble(data.AsArray()).ToString(CultureInfo.InvariantCulture),
            BinaryDataKind.Int64 => BitConverter.ToInt64(data.AsArray()).ToString(CultureInfo.InvariantCulture),
            _ => null,
        };

    /// <summary>
    /// A Double is cast to long, which truncates toward zero: 2.9 gives 2 and -2.9 gives -2.
    /// </summary>
    public long? AsLong() => this.Data is not { } data ? null : this.DataKind
        switch
        {
            BinaryDataKind.Int64 => BitConverter.ToInt64(data.AsArray()),
            BinaryDataKind.Double => (long)BitConverter.ToDouble(data.AsArray()),
            _ => null,
        };

    /// <summary>
    /// An Int64 value is widened to double, so very large longs may lose their lowest digits.
    /// </summary>
    public double? AsDouble() => this.Data is not { } data ? null : this.DataKind
        switch
        {
            BinaryDataKind.Int64 => BitConverter.ToInt64(data.AsArray()),
            BinaryDataKind.Double => BitConverter.ToDouble(data.AsArray()),
            _ => null,
        };

    /// <summary>
    /// When Data is null this returns null, even though the declared return type is a non-nullable
    /// string.
    /// </summary>
    public override string ToString()
        => this.Data is not { } data ? null!
            : AsString() ?? BinaryExtensions.ToHex(data);
}
