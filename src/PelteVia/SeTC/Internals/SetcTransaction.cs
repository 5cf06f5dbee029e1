/*
 * Tracks one outgoing request until its reply. MarkAsComplete, MarkAsFailed and MarkAsCanceled
 * settle a completion source, and since each uses TrySet, the first outcome wins. Its token links
 * the sending pipe's stop token with the caller's. AsTask ends on whichever comes first, turning
 * cancellation into SetcPipeClosedException when the pipe has closed. Dispose releases the linked
 * token source.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace PelteVia.SeTC.Internals;
using PelteVia.SeTC.Internals.IO;

internal sealed class SetcTransaction : IDisposable
{
    readonly WeakReference<ISetcPipe> _sender;
    readonly CancellationTokenSource _mixedCts;
    readonly TaskCompletionSource<SetcPayload> _tcs = new();
    
    public SetcTransaction(SetcPipe sender, ISetcRequest originalRequest, CancellationToken cancellationToken)
    {
        _sender = new WeakReference<ISetcPipe>(sender ?? throw new ArgumentNullException(nameof(sender)));
        OriginalRequest = originalRequest ?? throw new ArgumentNullException(nameof(originalRequest));
        _mixedCts = CancellationTokenSource.CreateLinkedTokenSource(sender.StopToken, cancellationToken);
    }
    
    public void Dispose() => _mixedCts.Dispose();
    
    public ISetcRequest OriginalRequest { get; }
    public CancellationToken CancellationToken => _mixedCts.Token;

    public void MarkAsComplete(SetcPayload? rspPayload = null)
    {
        // A reply fails when its payload is unresolved or its convention differs from a non-empty
        // expected one; expecting "a" and getting "b", or getting no payload at all, both give
        // SetcUnsupportedResponseException.
        if ((rspPayload?.IsUnresolved is true) ||
            (OriginalRequest.ExpectedResponseConvention is {Length: > 0} reqConvention && reqConvention != rspPayload?.Convention) )
        {
            _tcs.TrySetException(new SetcUnsupportedResponseException(OriginalRequest, rspPayload));
            return;
        }
        
        _tcs.TrySetResult(rspPayload!);
    }

    public void MarkAsFailed(SetcRemoteError? err = default)
    {
        if (!_sender.TryGetTarget(out var sender))
            throw new ObjectDisposedException(nameof(sender));

        // An error whose convention is that of SetcUnsupportedRequestException is turned back into
        // that exception type.
        if (err?.Convention == SetcConvention<SetcUnsupportedRequestException>.Default)
            _tcs.TrySetException(new SetcUnsupportedRequestException(sender, OriginalRequest));
        else
            _tcs.TrySetException(new SetcRequestFailedException(sender, OriginalRequest, err));
    }

    public void MarkAsCanceled() => _tcs.TrySetCanceled();

    public async Task<SetcPayload> AsTask()
    {
        try
        {
            var ct = _mixedCts.Token;

            // Task.Delay never ends on its own, so WhenAny returns when the reply arrives or the
            // token cancels, without throwing.
            await Task.WhenAny(_tcs.Task, Task.Delay(Timeout.Infinite, ct)).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();

            // A canceled completion source throws TaskCanceledException here, which the catch
            // below handles like token cancellation.
            return await _tcs.Task.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            if (!_sender.TryGetTarget(out var sender))
                throw new ObjectDisposedException(nameof(sender));

            if (sender.IsClosed)
                throw new SetcPipeClosedException(sender, OriginalRequest);

            throw;
        }
    }
}
