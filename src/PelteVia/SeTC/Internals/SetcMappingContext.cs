/*
 * For each incoming request, holds its transaction, request payload and cancellation token, and
 * collects the response payload or the error that a handler sets. The receiving pipe is held
 * weakly, so Receiver throws ObjectDisposedException once the pipe is gone. Seen as an
 * ISetcRequest, it reports no expected response type or convention.
 */
using PelteVia.SeTC.IO;
using PelteVia.SeTC.Internals.IO;
using System;
using System.Threading;

namespace PelteVia.SeTC.Internals;

public sealed class SetcMappingContext : ISetcMappingContext, ISetcRequest
{
    readonly WeakReference<ISetcPipe> _pipe;
    
    internal SetcMappingContext(ISetcPipe receiver, long transaction, SetcPayload reqPayload, CancellationToken cancellationToken)
    {
        _pipe = new(receiver ?? throw new ArgumentNullException(nameof(receiver)));

        CurrentTransaction = transaction;
        ReqPayload = reqPayload;
        CancellationToken = cancellationToken;

        RspPayload = null;
    }

    public long CurrentTransaction { get; }
    public CancellationToken CancellationToken { get; }
    public SetcPayload ReqPayload { get; }

    public SetcPayload? RspPayload { get; set; }
    public SetcRemoteError? RspError { get; set; }

    SetcPayload ISetcRequest.ReqPayload => ReqPayload;
    Type? ISetcRequest.ExpectedResponseType => null;

    string? ISetcRequest.ExpectedResponseConvention => null;

    public ISetcPipe Receiver => _pipe.TryGetTarget(out var pipe) ? pipe : throw new ObjectDisposedException(nameof(Receiver));
    
    /// <summary>
    /// Returns the same payload so a handler can set and return it in one expression.
    /// </summary>
    public SetcPayload<T> SetResponse<T>(SetcPayload<T> response)
    {
        RspPayload = response;
        return response;
    }

    public SetcPayload<T> SetResponse<T>(T responseValue, string? convention = null)
        => SetResponse(new SetcPayload<T>(responseValue, convention));
    
    /// <summary>
    /// Passes the logger and LogLevel.Warning to SetcRemoteError.Serialize and stores the result;
    /// RspPayload is left untouched.
    /// </summary>
    public SetcRemoteError? SetError(Microsoft.Extensions.Logging.ILogger log, Exception ex, string? convention = null)
        => RspError = SetcRemoteError.Serialize(log, Microsoft.Extensions.Logging.LogLevel.Warning, ex, convention);
}
