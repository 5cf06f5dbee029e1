/*
 * Wraps one host-side dialog window, identified by its window id, behind an options record and a
 * set of events. A caller creates it with options, calls ShowAsync to run it on the host and get
 * back the result byte, may call UpdateAsync to push new options, and calls DisposeAsync to free
 * it. While the dialog is open, the callback mapper routes host notifications into the internal
 * Notify methods. Those methods raise the public events and record the pressed button and the
 * verification state. That shared state is kept in fields accessed through Volatile, and the
 * options snapshot is swapped with Interlocked.
 */
using PelteVia;
using PelteVia.Threading;
using ALVERO.UI.Elements.Dialogs.Primitives;
using ALVERO.UI.Elements.Internals;
using ALVERO.UI.Hosting.Internals;
using ALVERO.UI.Internals;

namespace ALVERO.UI.Elements.Dialogs.Internals;

internal class AlveroDialog : BaseAlveroWindow, IAlveroDialog, IAlveroWindow, IAlveroWindowContainer, IAlveroDialogState, IAlveroDialogOptions, ILibAsyncDisposable
{
    /// <summary>
    /// Current options snapshot; this class replaces it as a whole through UpdateAsync and never
    /// edits it in place.
    /// </summary>
    AlveroDialogOptions _options;
    AlveroDialogButton? _closedViaButton;
    int _verificationChecked;
    /// <summary>
    /// Stored as int because Volatile has no overload for enum types; the Result property casts in
    /// both directions.
    /// </summary>
    int _lastResult;
    
    /// <summary>
    /// This and the forwarding properties below read the current snapshot on each access, so they
    /// change after a successful UpdateAsync.
    /// </summary>
    public IAlveroWindowContainer? ParentWindow
        => this.Options.ParentWindow;

    public IReadOnlyList<AlveroDialogButton> Buttons =>
        this.Options.Buttons;

    public IReadOnlySet<AlveroDialogCommonButton> CommonButtons =>
        this.Options.CommonButtons;

    public AlveroDialogMarkupSection? Content =>
        this.Options.Content;

    public AlveroDialogCommonButton DefaultButton =>
        this.Options.DefaultButton;

    public string? ExpandButtonCaption =>
        this.Options.ExpandButtonCaption;

    public AlveroDialogMarkupSection? ExpandedText =>
        this.Options.ExpandedText;

    public IReadOnlySet<AlveroDialogFlag> Flags =>
        this.Options.Flags;

    public AlveroDialogIcon FooterIcon =>
        this.Options.FooterIcon;

    public AlveroDialogMarkupSection? FooterText =>
        this.Options.FooterText;

    public AlveroDialogIcon MainIcon =>
        this.Options.MainIcon;

    public string? MainInstruction =>
        this.Options.MainInstruction;

    public string? Title =>
        this.Options.Title;

    public string? VerificationText =>
        this.Options.VerificationText;

    public event EventHandler<AlveroDialogButtonEventArgs>? ButtonClicked;
    public event EventHandler<AlveroDialogClosingEventArgs>? Closing;
    public event EventHandler<AlveroDialogHyperlinkEventArgs>? HyperlinkClicked;
    public event EventHandler<AlveroDialogExpandedEventArgs>? Expanded;
    public event EventHandler<AlveroDialogVerificationEventArgs>? VerificationClicked;

    internal AlveroDialog(AlveroUIProcess hostingProcess, uint wndId, AlveroDialogOptions options)
        : base(hostingProcess, wndId)
    {
        // Checked before the options are stored, so a parent from another UI process makes
        // construction fail with ArgumentException.
        this.EnsureParentBoundary(options);
        this._options = options;
        // The initial verification state comes from the flag; later host notifications overwrite
        // it.
        this.VerificationChecked = options.Flags.Contains(AlveroDialogFlag.VerificationFlagChecked);
    }

    public AlveroDialogButton? Button
    {
        get => Volatile.Read(ref this._closedViaButton);
        private set => Volatile.Write(ref this._closedViaButton, value);
    }

    public AlveroDialogResult Result
    {
        get => (AlveroDialogResult)Volatile.Read(ref this._lastResult);
        private set => Volatile.Write(ref this._lastResult, (int)value);
    }

    public bool VerificationChecked
    {
        get => Volatile.Read(ref this._verificationChecked) != 0;
        private set => Volatile.Write(ref this._verificationChecked, value ? 1 : 0);
    }

    private AlveroDialogOptions Options => Volatile.Read(ref this._options);

    internal void NotifyButtonClicked(uint buttonId)
    {
        // Matches the host's button id against each button's EventId. An unknown id is ignored.
        // SingleOrDefault throws if two buttons share an id, and the mapper turns that into a
        // faulted task.
        AlveroDialogButton? button = this.Options.Buttons.SingleOrDefault(btn => btn.EventId == buttonId);
        if (button is null) return;

        var args = new AlveroDialogButtonEventArgs(button);
        this.ButtonClicked?.Invoke(this, args);
        // A handler that sets Cancel stops the button's own notification and keeps the button from
        // being recorded.
        if (args.Cancel) return;

        button.NotifyClicked(args);
        // Only buttons with a ModalResult are recorded in Button; other buttons notify without
        // changing it.
        if (button.ModalResult.HasValue is true)
            this.Button = button;
    }

    internal string NotifyClosingPrompt(AlveroDialogResult dialogResult)
    {
        var args = new AlveroDialogClosingEventArgs(dialogResult);
        this.Closing?.Invoke(this, args);
        // Returns an empty string, never null, when no handler set ConfirmationPrompt.
        return args.ConfirmationPrompt ?? string.Empty;
    }

    internal void NotifyHyperlinkClicked(string href)
    {
        this.HyperlinkClicked?.Invoke(this, new AlveroDialogHyperlinkEventArgs(href));
    }

    internal void NotifyExpanded(bool isExpanded)
    {
        this.Expanded?.Invoke(this, new AlveroDialogExpandedEventArgs(isExpanded));
    }

    internal void NotifyVerificationClicked(bool isChecked)
    {
        // Handlers run before the state is stored, so during the event VerificationChecked still
        // holds the previous value.
        this.VerificationClicked?.Invoke(this, new AlveroDialogVerificationEventArgs(isChecked));
        this.VerificationChecked = isChecked;
    }

    public async LibValueTask UpdateAsync(Action<AlveroDialogOptions> configure, CancellationToken cancellationToken = default)
    {
        // Works on a record copy, so configure and the boundary check never touch the live
        // options. If either of them throws, or the host update fails, _options stays as it was.
        var newOptions = this.Options with { };
        configure(newOptions);
        this.EnsureParentBoundary(newOptions);
        
        var dialogService = new AlveroUIDialogService(this.HostingProcess);
        await dialogService.UpdateDialogWndAsync(this.Id, newOptions.Serialize(), cancellationToken).ConfigureAwait(false);
        
        // Swapped in only after the host accepted the serialized options, so the local snapshot
        // matches what was sent.
        Interlocked.Exchange(ref this._options, newOptions);
    }

    public async LibValueTask<AlveroDialogResult> ShowAsync(CancellationToken cancellationToken)
    {
        this.Button = null; // reset prima di aprire
        var dialogService = new AlveroUIDialogService(this.HostingProcess);
        // Passes the parent's window id, or null when there is no parent; the await ends with the
        // host's modal result byte.
        byte modalResult = await dialogService.ShowDialogWndAsync(this.Id, this.Options.ParentWindow?.Id, cancellationToken)
                                              .ConfigureAwait(false);
        // The host's byte is cast straight to AlveroDialogResult, without range checking.
        return this.Result = (AlveroDialogResult)modalResult;
    }
    
    void EnsureParentBoundary(IAlveroDialogOptions options)
    {
        var parent = options.ParentWindow;
        // Compares process objects by reference, so a distinct process instance is rejected even
        // if it is otherwise equal.
        if (parent is not null && !ReferenceEquals(parent.HostingProcess, this.HostingProcess))
            throw new ArgumentException("L'istanza ParentWindow specificata appartiene ad un processo UI diverso.");
    }
    
    public async LibValueTask DisposeAsync()
    {
        // TryRemove makes freeing run once: a second call finds no entry and skips the host call.
        // After removal, host callbacks for this id fault in the mapper.
        if (this.HostingProcess.DialogMapper.ActiveWindows.TryRemove(this.Id, out _))
        {
            var dialogService = new AlveroUIDialogService(this.HostingProcess);
            await dialogService.FreeDialogWndAsync(this.Id).ConfigureAwait(false);
        }
    }
}
