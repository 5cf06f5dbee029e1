/*
 * Receives dialog notifications from the host, keyed by window id, and forwards each one to the
 * matching AlveroDialog's Notify method. Every handler has the same shape. It looks the id up in
 * ActiveWindows and returns a faulted task with UnknownAlveroWindowException if the id is absent.
 * Otherwise it calls the dialog synchronously and returns an already completed task. Exceptions
 * thrown by the dialog or by its event handlers are caught and returned as faulted tasks, so
 * callers see them through the task rather than as a synchronous throw.
 */
using System.Collections.Concurrent;
using ALVERO.UI.Elements.Dialogs.Primitives;
using ALVERO.UI.Internals;

namespace ALVERO.UI.Elements.Dialogs.Internals;

internal class AlveroUIDialogCallbackServiceMapper : BaseAlveroUIDialogCallbackServiceMapper
{
    /// <summary>
    /// Entries are removed by AlveroDialog.DisposeAsync; after that, callbacks for that id fault with
    /// UnknownAlveroWindowException.
    /// </summary>
    internal readonly ConcurrentDictionary<uint, AlveroDialog> ActiveWindows = [];
    
    /// <summary>
    /// The button lookup and the ButtonClicked handlers have already run by the time the caller
    /// receives the task.
    /// </summary>
    protected override Task OnButtonClickedAsync(uint wndId, uint buttonId, CancellationToken cancellationToken = default)
    {
        if (!this.ActiveWindows.TryGetValue(wndId, out AlveroDialog? dlg))
            return Task.FromException(new UnknownAlveroWindowException(wndId, nameof(wndId), nameof(this.OnButtonClickedAsync)));
        
        try
        {
            dlg.NotifyButtonClicked(buttonId);
            return Task.CompletedTask;
        }
        catch (Exception ex)
        {
            return Task.FromException(ex);
        }
    }

    protected override Task<string> OnClosingPromptAsync(uint wndId, byte modalResult, CancellationToken cancellationToken = default)
    {
        if (!this.ActiveWindows.TryGetValue(wndId, out AlveroDialog? dlg))
            return Task.FromException<string>(new UnknownAlveroWindowException(wndId, nameof(wndId), nameof(this.OnClosingPromptAsync)));
        
        try
        {
            // The string returned by the dialog becomes the task's result; it is empty when no
            // handler asked for a prompt.
            return Task.FromResult(dlg.NotifyClosingPrompt((AlveroDialogResult)modalResult));
        }
        catch (Exception ex)
        {
            return Task.FromException<string>(ex);
        }
    }

    protected override Task OnHyperlinkClickedAsync(uint wndId, string hRef, CancellationToken cancellationToken = default)
    {
        if (!this.ActiveWindows.TryGetValue(wndId, out AlveroDialog? dlg))
            return Task.FromException(new UnknownAlveroWindowException(wndId, nameof(wndId), nameof(this.OnHyperlinkClickedAsync)));
        
        try
        {
            dlg.NotifyHyperlinkClicked(hRef);
            return Task.CompletedTask;
        }
        catch (Exception ex)
        {
            return Task.FromException(ex);
        }
    }

    protected override Task OnExpandedAsync(uint wndId, bool isExpanded, CancellationToken cancellationToken = default)
    {
        if (!this.ActiveWindows.TryGetValue(wndId, out AlveroDialog? dlg))
            return Task.FromException(new UnknownAlveroWindowException(wndId, nameof(wndId), nameof(this.OnExpandedAsync)));
        
        try
        {
            dlg.NotifyExpanded(isExpanded);
            return Task.CompletedTask;
        }
        catch (Exception ex)
        {
            return Task.FromException(ex);
        }
    }

    protected override Task OnVerificationCheckedAsync(uint wndId, bool isChecked, CancellationToken cancellationToken = default)
    {
        if (!this.ActiveWindows.TryGetValue(wndId, out AlveroDialog? dlg))
            return Task.FromException(new UnknownAlveroWindowException(wndId, nameof(wndId), nameof(this.OnVerificationCheckedAsync)));
        
        try
        {
            // The dialog stores the new state only after its handlers return; if a handler throws,
            // the state keeps its old value and this task faults.
            dlg.NotifyVerificationClicked(isChecked);
            return Task.CompletedTask;
        }
        catch (Exception ex)
        {
            return Task.FromException(ex);
        }
    }
}
