/*
 * Reads and writes packets as one JSON object, as in {"$setc.req":7,"conv":{...}}. The first
 * property is named by the header and holds the transaction; an optional second property, named by
 * the payload convention, holds the payload. Reading picks a body reader from the header and
 * resolves the payload type through Context from the convention, plus the transaction for success
 * replies, falling back to JsonElement. Every read error leaves as a JsonException.
 */
using PelteVia.SeTC.Internals.IO;
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelteVia.SeTC.Internals.Json;

public class SetcJsonConverter : JsonConverter<SetcPacketBase>
{
    public SetcJsonConverter(ISetcSerializationContext context)
    {
        Context = context ?? throw new ArgumentNullException(nameof(context));
    }
    
    public ISetcSerializationContext Context { get; }

    /// <summary>
    /// Accepts every subclass, so serializing with a packet's runtime type still reaches this
    /// converter.
    /// </summary>
    public override bool CanConvert(Type typeToConvert) => typeof(SetcPacketBase).IsAssignableFrom(typeToConvert);

    public override void Write(Utf8JsonWriter writer, SetcPacketBase value, JsonSerializerOptions options)
    {
        if (writer is null)
            throw new ArgumentNullException(nameof(writer));

        if (value is null)
            throw new ArgumentNullException(nameof(value));

        writer.WriteStartObject();
        writer.WriteNumber(value.Header, value.Transaction);
        
        if (value is SetcPayloadPacketBase ppb && ppb.Payload is {} payload)
        {
            // A payload with no Type is written as an explicit null under its convention.
            if (payload.Type is not null)
            {
                writer.WritePropertyName(payload.Convention);

                // The value goes through the same options, so the caller's naming and parsing
                // settings apply to payload bodies.
                JsonSerializer.Serialize(writer, payload.Value, payload.Type, options);
            }
            else
            {
                writer.WriteNull(payload.Convention);
            }
        }

        writer.WriteEndObject();
    }

    public override SetcPacketBase Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        try
        {
            if (reader.TokenType is not JsonTokenType.StartObject)
                throw new SetcProtocolViolationException("Previsto inizio pacchetto SeTC.", null);

            if (!reader.Read() || reader.TokenType is not JsonTokenType.PropertyName)
                throw new SetcProtocolViolationException("Prevista intestazione pacchetto SeTC.", null);

            var hdr = reader.GetString()!;

            if (!reader.Read() || reader.TokenType is not JsonTokenType.Number)
                throw new SetcProtocolViolationException("Previsto ID transazione SeTC (intero a 64-bit)).", null);

            var transaction = reader.GetInt64();

            // After the transaction the reader sits on either the payload property name or the
            // closing brace; the body readers decide which of the two they accept.
            if (!reader.Read())
                throw new SetcProtocolViolationException("Previsto corpo pacchetto SeTC.", null);

            var packet = hdr switch
            {
                SetcReqPacket.PacketHeader => (SetcPacketBase)ReadReqPayload(ref reader, options, transaction),
                SetcRspOkPacket.PacketHeader => ReadRspOkPayload(ref reader, options, transaction),
                SetcRspFailPacket.PacketHeader => ReadRspFailPayload(ref reader, options, transaction),
                SetcRspAbortPacket.PacketHeader => ReadRspAbortTerminator(ref reader, transaction),
                _ => throw new SetcProtocolViolationException($"Tipo pacchetto SeTC ({hdr}) non supportato.", null)
            };

            // Each body reader must leave the reader on the closing brace, where a converter has to
            // end; any extra property fails here.
            if (reader.TokenType is not JsonTokenType.EndObject)
                throw new SetcProtocolViolationException("Prevista fine pacchetto SeTC.", null);

            return packet;
        }
        catch (Exception ex)
        {
            // Rewrapped as JsonException so the JsonException handler in SetcJsonSerializer turns
            // every read failure into a protocol violation.
            throw new JsonException(ex.Message, ex);
        }
    }

    protected virtual SetcReqPacket ReadReqPayload(ref Utf8JsonReader reader, JsonSerializerOptions options, long transaction)
    {
        var payload = ReadPayload(ref reader, options);
        return new SetcReqPacket(transaction, payload);
    }

    /// <summary>
    /// The payload is optional: with no property, the reader is on the closing brace and the packet
    /// gets a null payload.
    /// </summary>
    protected virtual SetcRspOkPacket ReadRspOkPayload(ref Utf8JsonReader reader, JsonSerializerOptions options, long transaction)
    {
        SetcPayload? payload = null;

        if (reader.TokenType is JsonTokenType.PropertyName)
            payload = ReadPayload(ref reader, options, transaction);

        return new SetcRspOkPacket(transaction, payload!);
    }

    /// <summary>
    /// The error payload is always read as SetcRemoteError, whatever its convention names.
    /// </summary>
    protected virtual SetcRspFailPacket ReadRspFailPayload(ref Utf8JsonReader reader, JsonSerializerOptions options, long transaction)
    {
        SetcRemoteError? serEx = null;

        if (reader.TokenType is JsonTokenType.PropertyName)
        {
            var payload = ReadPayload(ref reader, options, transaction, typeof(SetcRemoteError));
            serEx = (SetcRemoteError)payload.Value;
        }

        return new SetcRspFailPacket(transaction, serEx!);
    }

    /// <summary>
    /// Reads nothing more, so an abort packet with any property after the transaction fails the
    /// closing-brace check in Read.
    /// </summary>
    protected virtual SetcRspAbortPacket ReadRspAbortTerminator(ref Utf8JsonReader reader, long transaction)
    {
        return new(transaction);
    }

    /// <summary>
    /// Expects the reader on the convention property name, moves to the value and deserializes it,
    /// then steps once more so the caller finds the closing brace. Requests pass no transaction, so
    /// type resolution for them gets null.
    /// </summary>
    protected virtual SetcPayload ReadPayload(ref Utf8JsonReader reader, JsonSerializerOptions options, long? localTransaction = default, Type? forceType = default)
    {
        if (reader.TokenType is not JsonTokenType.PropertyName)
            throw new SetcProtocolViolationException("Previsto payload della richiesta SeTC.", null);

        string convention;

        try
        {
            convention = SetcConvention.Validate(reader.GetString());
        }
        catch (Exception ex)
        {
            throw new SetcProtocolViolationException("Convenzione SeTC non valida", ex);
        }

        reader.Read();

        // forceType wins, then the context's answer; a convention the context does not know keeps
        // the value as a raw JsonElement.
        var t = forceType ?? Context.ResolveType(localTransaction, convention) ?? typeof(JsonElement);
        var request = JsonSerializer.Deserialize(ref reader, t, options);

        reader.Read();
        return new SetcPayload(request, t, convention);
    }
}
