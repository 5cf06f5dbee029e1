/*
 * Lets a subclass handle dialog callbacks by overriding five protected hooks, and routes two kinds
 * of incoming call to those same hooks. Direct calls through the callback service interface are
 * forwarded by explicit implementations. Pipe messages are wired up by Map, which registers one
 * handler per event name on a SetcPipeOptions instance. Each handler receives a private parameter
 * record and unpacks its fields into the matching hook. Map must be called on the options before
 * any pipe traffic can reach the hooks; the class keeps no state of its own.
 */
using PelteVia.SeTC;
using PelteVia.SeTC.Options;

using ALVERO.UI.Internals;
using System;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace ALVERO.UI.Internals;
internal abstract class BaseAlveroUIDialogCallbackServiceMapper : IAlveroUIDialogCallbackServiceMapper
{
    /// <summary>
    /// Subclasses supply the behaviour here; the default token values only matter for calls made
    /// inside the class hierarchy, since both the interface forwarders and the pipe handlers always
    /// pass a token explicitly.
    /// </summary>
    protected abstract Task OnButtonClickedAsync(uint wndId, uint buttonId, CancellationToken cancellationToken = default);
    protected abstract Task<string> OnClosingPromptAsync(uint wndId, byte modalResult, CancellationToken cancellationToken = default);
    protected abstract Task OnHyperlinkClickedAsync(uint wndId, string hRef, CancellationToken cancellationToken = default);
    protected abstract Task OnExpandedAsync(uint wndId, bool isExpanded, CancellationToken cancellationToken = default);
    protected abstract Task OnVerificationCheckedAsync(uint wndId, bool isChecked, CancellationToken cancellationToken = default);

    /// <summary>
    /// Explicit implementations are reachable only through the interface, which the mapper
    /// interface must extend for these to compile; each one forwards its arguments unchanged to the
    /// matching hook.
    /// </summary>
    Task IAlveroUIDialogCallbackService.ButtonClickedAsync(uint wndId, uint buttonId, CancellationToken cancellationToken)
        => this.OnButtonClickedAsync(wndId, buttonId, cancellationToken);

    Task<string> IAlveroUIDialogCallbackService.ClosingPromptAsync(uint wndId, byte modalResult, CancellationToken cancellationToken)
        => this.OnClosingPromptAsync(wndId, modalResult, cancellationToken);

    Task IAlveroUIDialogCallbackService.HyperlinkClickedAsync(uint wndId, string hRef, CancellationToken cancellationToken)
        => this.OnHyperlinkClickedAsync(wndId, hRef, cancellationToken);

    Task IAlveroUIDialogCallbackService.ExpandedAsync(uint wndId, bool isExpanded, CancellationToken cancellationToken)
        => this.OnExpandedAsync(wndId, isExpanded, cancellationToken);

    Task IAlveroUIDialogCallbackService.VerificationCheckedAsync(uint wndId, bool isChecked, CancellationToken cancellationToken)
        => this.OnVerificationCheckedAsync(wndId, isChecked, cancellationToken);

    /// <summary>
    /// Throws ArgumentNullException for null options before registering anything, so a failed call
    /// leaves the options untouched.
    /// </summary>
    public void Map(SetcPipeOptions options)
    {
        if(options == null)
            throw new ArgumentNullException(nameof(options));

        // Each route string passed to Map has to match the SetcConvention name on the
        // corresponding record below; if one is renamed without the other, they no longer line up.
        options.Map<ButtonClickedParams>((req, cancellationToken) =>
           this.OnButtonClickedAsync(req.WndId, req.ButtonId, cancellationToken),
           "ALVERO.UI.Internals.AlveroUIDialogCallbackService.ButtonClicked");

        // ClosingPrompt is the only dialog event that returns a value, so it uses the two-type Map
        // overload and passes "string" after its route name; the hook's string result becomes the
        // handler's result.
        options.Map<ClosingPromptParams, string>( (req, cancellationToken) =>
           this.OnClosingPromptAsync(req.WndId, req.ModalResult, cancellationToken),
           "ALVERO.UI.Internals.AlveroUIDialogCallbackService.ClosingPrompt",
           "string");

        options.Map<HyperlinkClickedParams>((req, cancellationToken) =>
           this.OnHyperlinkClickedAsync(req.WndId, req.HRef, cancellationToken),
           "ALVERO.UI.Internals.AlveroUIDialogCallbackService.HyperlinkClicked");

        options.Map<ExpandedParams>((req, cancellationToken) =>
           this.OnExpandedAsync(req.WndId, req.IsExpanded, cancellationToken),
           "ALVERO.UI.Internals.AlveroUIDialogCallbackService.Expanded");

        options.Map<VerificationCheckedParams>((req, cancellationToken) =>
           this.OnVerificationCheckedAsync(req.WndId, req.IsChecked, cancellationToken),
           "ALVERO.UI.Internals.AlveroUIDialogCallbackService.VerificationChecked");
    }

    /// <summary>
    /// These records exist only to carry the fields of each pipe message into Map's handlers; their
    /// positional property names are the ones the handlers read.
    /// </summary>
    [SetcConvention("ALVERO.UI.Internals.AlveroUIDialogCallbackService.ButtonClicked")]
    private record ButtonClickedParams(uint WndId, uint ButtonId);

    [SetcConvention("ALVERO.UI.Internals.AlveroUIDialogCallbackService.ClosingPrompt")]
    private record ClosingPromptParams(uint WndId, byte ModalResult);

    [SetcConvention("ALVERO.UI.Internals.AlveroUIDialogCallbackService.HyperlinkClicked")]
    private record HyperlinkClickedParams(uint WndId, string HRef);

    [SetcConvention("ALVERO.UI.Internals.AlveroUIDialogCallbackService.Expanded")]
    private record ExpandedParams(uint WndId, bool IsExpanded);

    [SetcConvention("ALVERO.UI.Internals.AlveroUIDialogCallbackService.VerificationChecked")]
    private record VerificationCheckedParams(uint WndId, bool IsChecked);
}
