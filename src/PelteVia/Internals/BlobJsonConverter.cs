/*
 * Converts Blob to and from JSON: writing always emits a base64 string, while reading accepts that
 * string or, failing that, deserializes a list of bytes such as a number array.
 */
namespace PelteVia.Internals;

using System.Text.Json;
using System.Text.Json.Serialization;

internal class BlobJsonConverter : JsonConverter<Blob> {
    public override Blob Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => new Blob(reader.TokenType == JsonTokenType.String && reader.TryGetBytesFromBase64(out byte[]? bytes)
            ? bytes
            : JsonSerializer.Deserialize<List<byte>>(ref reader, options)?.ToArray());

    public override void Write(Utf8JsonWriter writer, Blob value, JsonSerializerOptions options)
        => writer.WriteBase64StringValue(value.AsArraySegment());
}
