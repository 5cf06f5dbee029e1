/*
 * Same pattern as the dialog mapper, for the two progress events, canceled and closed, which carry
 * only a window id. Explicit interface members and the Map handlers both end in the same two
 * protected hooks, so a subclass writes its handling once.
 */
using PelteVia.SeTC;
using PelteVia.SeTC.Options;

using ALVERO.UI.Internals;
using System;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace ALVERO.UI.Internals;
internal abstract class BaseAlveroUIProgressCallbackServiceMapper : IAlveroUIProgressCallbackServiceMapper
{
    protected abstract Task OnCanceledAsync(uint wndId, CancellationToken cancellationToken = default);
    protected abstract Task OnClosedAsync(uint wndId, CancellationToken cancellationToken = default);

    Task IAlveroUIProgressCallbackService.CanceledAsync(uint wndId, CancellationToken cancellationToken)
        => this.OnCanceledAsync(wndId, cancellationToken);

    Task IAlveroUIProgressCallbackService.ClosedAsync(uint wndId, CancellationToken cancellationToken)
        => this.OnClosedAsync(wndId, cancellationToken);

    /// <summary>
    /// Rejects null options with ArgumentNullException, then registers one handler per event whose
    /// route string must equal the SetcConvention name on its record.
    /// </summary>
    public void Map(SetcPipeOptions options)
    {
        if(options == null)
            throw new ArgumentNullException(nameof(options));

        options.Map<CanceledParams>((req, cancellationToken) =>
           this.OnCanceledAsync(req.WndId, cancellationToken),
           "ALVERO.UI.Internals.AlveroUIProgressCallbackService.Canceled");

        options.Map<ClosedParams>((req, cancellationToken) =>
           this.OnClosedAsync(req.WndId, cancellationToken),
           "ALVERO.UI.Internals.AlveroUIProgressCallbackService.Closed");
    }

    /// <summary>
    /// Each single-field record carries the window id read by the handler registered in Map.
    /// </summary>
    [SetcConvention("ALVERO.UI.Internals.AlveroUIProgressCallbackService.Canceled")]
    private record CanceledParams(uint WndId);

    [SetcConvention("ALVERO.UI.Internals.AlveroUIProgressCallbackService.Closed")]
    private record ClosedParams(uint WndId);
}
