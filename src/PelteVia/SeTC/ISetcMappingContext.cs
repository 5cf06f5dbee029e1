using PelteVia.SeTC.Internals;

namespace PelteVia.SeTC;

/// <summary>
/// Represents the request context object that is bound to a request mapping
/// </summary>
public interface ISetcMappingContext : ISetcRequest
{
    /// <summary>
    /// The EvoPacket transaction ID of the current request
    /// </summary>
    long CurrentTransaction { get; }

    /// <summary>
    /// A token that is cancelled when the mapping is being aborted, usually because the pipe is closing
    /// </summary>
    CancellationToken CancellationToken { get; }

    /// <summary>
    /// Allows you to get and set the response payload that will be sent back for this request
    /// </summary>
    /// <remarks>
    /// Note: You must still give your method a return value
    /// </remarks>
    SetcPayload RspPayload { get; set; }

    /// <summary>
    /// Allows you to get and set the response error that will be sent back for this request
    /// </summary>
    /// <remarks>
    /// Note: You must still give your method a return value
    /// </remarks>
    SetcRemoteError RspError { get; set;  }

    /// <summary>
    /// The pipe in question
    /// </summary>
    ISetcPipe Receiver { get; }

    /// <summary>
    /// Sets the response payload manually as <typeparamref name="T"/>, and automatically packages it as a <see cref="SetcPayload{T}"/>
    /// </summary>
    /// <typeparam name="T">The type of the payload</typeparam>
    /// <param name="response">The payload</param>
    /// <returns>The finalized payload</returns>
    SetcPayload<T> SetResponse<T>(SetcPayload<T> response);

    /// <summary>
    /// Sets the response payload for the request
    /// </summary>
    /// <typeparam name="T">The type of the payload</typeparam>
    /// <param name="responseValue">The payload to set</param>
    /// <param name="convention">The convention sent alongside the payload</param>
    /// <returns>The finalized payload</returns>
    SetcPayload<T> SetResponse<T>(T responseValue, string? convention = null);

    /// <summary>
    /// Sets an exception response.
    /// </summary>
    /// <remarks>
    /// If any other <see cref="SetResponse{T}(T,string?)"/> is called after this, it is a no-op.
    /// <br/>
    /// If <see cref="ISetcPipeOptions.PrivateExceptions"/> is set to true on the pipe, the exception will be masked and replaced by a stock exception message.
    /// </remarks>
    /// <param name="log">The log for the handler</param>
    /// <param name="ex">The exception to send back</param>
    /// <param name="convention">For custom convention errors</param>
    /// <returns>The handled error object that was set</returns>
    SetcRemoteError SetError(Microsoft.Extensions.Logging.ILogger log, Exception ex, string? convention = default);
}
