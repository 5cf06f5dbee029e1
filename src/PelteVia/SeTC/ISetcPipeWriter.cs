namespace PelteVia.SeTC;

/// <summary>
/// Provides the SeTC read/write methods
/// </summary>
public interface ISetcPipeWriter
{
    /// <summary>
    /// Gets the named identifier for this pipe.
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Serializes and writes the given untyped request, then awaits a response payload.
    /// </summary>
    /// <param name="request">An untyped request to send, containing the un-serialized payload and expected response convention</param>
    /// <param name="cancellationToken">Forceable request cancellation</param>
    /// <returns>An untyped payload with the remote convention and the un-serialized payload, or an exception if the request failed</returns>
    Task<SetcPayload> SendAsync(ISetcRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Serializes and writes the given untyped request, then awaits a response payload. Deserializes the response payload to the given <typeparamref name="TResponse"/> 
    /// </summary>
    /// <param name="request">A typed request to send, containing the un-serialized payload and expected response convention</param>
    /// <param name="cancellationToken">Forceable request cancellation</param>
    /// <returns>The payload converted to <typeparamref name="TResponse"/></returns>
    /// <exception cref="SetcRemoteErrorException{T}"/>
    /// <exception cref="SetcMalformedPayloadException"/>
    /// <exception cref="SetcUnknownConventionException"/>
    /// <exception cref="OperationCanceledException"/>
    Task<TResponse?> SendAsync<TResponse>(ISetcRequest request, CancellationToken cancellationToken = default);
}
