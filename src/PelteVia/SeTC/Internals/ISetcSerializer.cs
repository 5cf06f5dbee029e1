using PelteVia.SeTC.Internals.IO;
using PelteVia.SeTC.IO;

namespace PelteVia.SeTC.Internals;

/// <summary>
/// Bundles a codec with a collection of user-defined convention mutators.
/// </summary>
public interface ISetcSerializer
{
    /// <summary>
    /// Serializes a <see cref="SetcPacketBase"/> into an <see cref="SetcOutput"/> using the target codec
    /// </summary>
    /// <param name="packet">The <see cref="SetcPacketBase"/> to serialize</param>
    /// <param name="context">Contextual properties and methods to help serialization</param>
    /// <param name="output">The output where the serialized bytes will be written to</param>
    /// <param name="cancellationToken">Forced cancellation of the serialization task</param>
    /// <returns>A task that will complete when the full payload has been written.</returns>
    Task SerializeAsync(SetcPacketBase packet, ISetcSerializationContext context, SetcOutput output, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deserializes a payload into a <see cref="SetcPacketBase"/>, awaiting the payload header and body
    /// </summary>
    /// <param name="context">Contextual properties and methods to help deserialization</param>
    /// <param name="input">The input stream of bytes to be deserialized</param>
    /// <param name="cancellationToken">Forced cancellation of the deserialization task</param>
    /// <returns>The deserialized <see cref="SetcPacketBase"/>, as a <see cref="SetcPacket"/>, <see cref="SetcRemoteErrorPacket{T}"/>, or a <see cref="SetcRemoteErrorPacket"/>, depending on the payload header</returns>
    /// <exception cref="SetcMalformedPayloadException"></exception>
    /// <exception cref="SetcOversizedPayloadException"></exception>
    /// <exception cref="SetcUnknownConventionException"></exception>
    /// <exception cref="OperationCanceledException"></exception>
    Task<SetcPacketBase> DeserializeAsync(ISetcSerializationContext context, SetcInput input, CancellationToken cancellationToken = default);
}
