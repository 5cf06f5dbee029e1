namespace PelteVia.SeTC;

/// <summary>
/// Untyped request: the payload to send plus the response type and convention the caller expects
/// back.
/// </summary>
public interface ISetcRequest
{
    /// <summary>
    /// Tells you what type is being sent in the payload property, and its convention
    /// </summary>
    /// <remarks>
    /// It is suggested that for <see cref="string"/> this property is valid as plaintext as well, e.g. <c>application/json</c>
    /// <br/>
    /// For types that do not override ToString, it's suggested to return <see langword="object"/>
    /// </remarks>
    SetcPayload ReqPayload { get; }

    /// <summary>
    /// Tells the framework which payload type and convention the destination would like to recieve the response as.
    /// </summary>
    Type ExpectedResponseType { get; }

    /// <summary>
    /// Tells the framework which payload type and convention the destination would like to recieve the response as.
    /// </summary>
    string ExpectedResponseConvention { get; }
}

/// <summary>
/// Typed view of a request; its payload hides the untyped one with a typed payload.
/// </summary>
public interface ISetcRequest<TRequest> : ISetcRequest
{
    /// <summary>
    /// Shadows the base property, so callers through the base interface still see the untyped
    /// payload.
    /// </summary>
    new SetcPayload<TRequest> ReqPayload { get; }
}
