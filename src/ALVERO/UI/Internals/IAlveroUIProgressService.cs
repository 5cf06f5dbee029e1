using PelteVia.SeTC;
using PelteVia.Threading;
using ALVERO.UI.Resilience;
using ALVERO.UI.Elements.Dialogs.Primitives;
using Nito.AsyncEx;
using System.Text.Json.Serialization;

namespace ALVERO.UI.Internals;

/// <summary>
/// Defines a service to control the status progress wnd completely.
/// </summary>
interface IAlveroUIProgressService
{
    /// <summary>
    /// Creates a new status progress wnd that blocks until it is closed or canceled by the user.
    /// Only one status progress wnd can exist at a time.
    /// </summary>
    /// <param name="options">
    /// The creation options for the status progress wnd.
    /// </param>
    /// <param name="cancellationToken">
    /// An optional cancellation token to propagate notification that the operation should be canceled.
    /// </param>
    /// <returns>
    /// An awaitable asynchronous operation that returns the identifier of the created status progress wnd.
    /// </returns>
    Task<uint> CreateProgressWndAsync(AlveroUIProgressOptions options, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Notifies the compositor that the progress wnd is complete.
    /// </summary>
    /// <param name="wndId">
    /// The identifier of the wnd to finalize.
    /// </param>
    /// <param name="cancellationToken">
    /// An optional cancellation token to propagate notification that the operation should be canceled.
    /// </param>
    /// <returns>
    /// An awaitable asynchronous operation.
    /// </returns>
    Task FinalizeProgressWndAsync(uint wndId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Adds a new log entry to the status progress wnd.
    /// </summary>
    /// <param name="wndId">
    /// The identifier of the wnd to add the entry.
    /// </param>
    /// <param name="entry">
    /// The entry to add.
    /// </param>
    /// <param name="cancellationToken">
    /// An optional cancellation token to propagate notification that the operation should be canceled.
    /// </param>
    /// <returns>
    /// An awaitable asynchronous operation.
    /// </returns>
    Task AddProgressLogEntryAsync(uint wndId, AlveroUIProgressLogEntry entry, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sets the current status of the status progress wnd.
    /// </summary>
    /// <param name="wndId">
    /// The identifier of the wnd to set the status.
    /// </param>
    /// <param name="status">
    /// An optional status to set. If <see langword="null"/>, the status is not changed.
    /// </param>
    /// <param name="percent">
    /// An optional done percent to set (expressed as a <see langword="float"/> from <c>0</c> to <c>1</c>). If <see langword="null"/>, the done percent is not changed.
    /// </param>
    /// <param name="cancellationToken">
    /// An optional cancellation token to propagate notification that the operation should be canceled.
    /// </param>
    /// <returns>
    /// An awaitable asynchronous operation.
    /// </returns>
    Task SetProgressStatusAsync(uint wndId, string status, float? percent, CancellationToken cancellationToken = default);
}
