using PelteVia.SeTC;
using PelteVia.SeTC.IPC;
using ALVERO.UI.Elements.Dialogs.Primitives;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace ALVERO.UI.Internals;

/// <summary>
/// Defines a service for invoking SeTC callback procedures related to the progress WND.
/// </summary>
interface IAlveroUIProgressCallbackService
{
    /// <summary>
    /// Notifies the SEDE that the status progress wnd has been closed.
    /// </summary>
    /// <param name="wndId">
    /// The identifier of the wnd associated with the closing.
    /// </param>
    /// <param name="cancellationToken">
    /// An optional cancellation token to propagate notification that the operation should be canceled.
    /// </param>
    /// <returns>
    /// An awaitable asynchronous operation.
    /// </returns>
    Task ClosedAsync(uint wndId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Notifies the SEDE that the status progress wnd has been canceled by the user (i.e. closed by clicking the cancel button).
    /// </summary>
    /// <param name="wndId">
    /// The identifier of the wnd associated with the cancelation.
    /// </param>
    /// <param name="cancellationToken">
    /// An optional cancellation token to propagate notification that the operation should be canceled.
    /// </param>
    /// <returns>
    /// An awaitable asynchronous operation.
    /// </returns>
    Task CanceledAsync(uint wndId, CancellationToken cancellationToken = default);
}
