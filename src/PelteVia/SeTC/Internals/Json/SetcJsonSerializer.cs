/*
 * Frames packets as line-delimited JSON: each packet becomes one line, written and then flushed,
 * and each read takes one line and turns it back into a packet through SetcJsonConverter. Options
 * are built fresh on every call, with a converter bound to the given context.
 */
namespace PelteVia.SeTC.Internals.Json;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using IO;
using Exceptions;
using PelteVia.SeTC.IO;
using System.Text.Json.Serialization;

public class SetcJsonSerializer : ISetcSerializer
{
    public virtual async Task SerializeAsync(SetcPacketBase packet, ISetcSerializationContext context, SetcOutput output, CancellationToken cancellationToken)
    {
        if (packet is null)
            throw new ArgumentNullException(nameof(packet));

        var jsonText = JsonSerializer.Serialize(packet, packet.GetType(), CreateOptions(context));
        // The options write unindented JSON and escape newlines inside strings, so the trailing
        // newline is the only line break in a packet.
        await output.TextWriter.WriteLineAsync(jsonText.AsMemory(), cancellationToken).ConfigureAwait(false);
        await output.TextWriter.FlushAsync().ConfigureAwait(false);
    }

    public virtual async Task<SetcPacketBase> DeserializeAsync(ISetcSerializationContext context, SetcInput input, CancellationToken cancellationToken)
    {
        // WaitAsync stops only the wait on cancellation; the line read itself keeps running.
        var jsonText = await input.TextReader.ReadLineAsync().WaitAsync(cancellationToken).ConfigureAwait(false);

        // End of input and blank lines both yield null instead of a packet.
        if (string.IsNullOrWhiteSpace(jsonText))
            return null!;

        try
        {
            return JsonSerializer.Deserialize(jsonText, typeof(SetcPacketBase), CreateOptions(context)) as SetcPacketBase
                ?? throw new SetcProtocolViolationException("Deserializzato un pacchetto nullo o incompatibile con SetcPacketBase.", null);
        }
        catch (JsonException js)
        {
            throw new SetcProtocolViolationException("Errore durante la deserializzazione della linea JSON:\n" + jsonText, js);
        }
    }

    /// <summary>
    /// Case-insensitive names and the camel-case policy reach payload bodies only; headers are
    /// matched exactly by the converter's switch.
    /// </summary>
    protected virtual JsonSerializerOptions CreateOptions(ISetcSerializationContext context)
    {
        var res = new JsonSerializerOptions
        {
            AllowTrailingCommas = true,
            ReadCommentHandling = JsonCommentHandling.Skip,

            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
        };
        res.Converters.Add(CreateConverter(context));
        return res;
    }

    protected virtual JsonConverter CreateConverter(ISetcSerializationContext context)
        => new SetcJsonConverter(context);
}
