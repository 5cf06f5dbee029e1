/*
 * Lets a JsonInterpolatedException.Throwable travel as JSON in the same shape as the record it
 * wraps: reading deserializes the record and wraps it, and writing unwraps it and serializes the
 * record with the same options.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using JetBrains.Annotations;

namespace PelteVia.RPC.Json.Internals;

[UsedImplicitly]
internal class JexThrowableConverter : JsonConverter<JsonInterpolatedException.Throwable>
{
    public override JsonInterpolatedException.Throwable? Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options
    )
    {
        var jex = JsonSerializer.Deserialize<JsonInterpolatedException>(ref reader, options);
        // A null record yields null, not a Throwable.
        return jex?.AsThrowable();
    }

    public override void Write(
        Utf8JsonWriter writer,
        JsonInterpolatedException.Throwable value,
        JsonSerializerOptions options
    )
    {
        JsonSerializer.Serialize(writer, value.AsJsonInterpolatedException(), options);
    }
}
