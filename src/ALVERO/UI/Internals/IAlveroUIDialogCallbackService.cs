/*
 * Receives dialog events keyed by window id: button clicks, closing, hyperlink clicks, expansion
 * and verification checkbox changes.
 */
namespace ALVERO.UI.Internals;

using System.Threading;
using System.Threading.Tasks;

internal interface IAlveroUIDialogCallbackService
{
    Task ButtonClickedAsync(uint wndId, uint buttonId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Receives the modal result as a byte and may answer with null.
    /// </summary>
    Task<string?> ClosingPromptAsync(uint wndId, byte modalResult, CancellationToken cancellationToken = default);

    Task HyperlinkClickedAsync(uint wndId, string hRef, CancellationToken cancellationToken = default);

    Task ExpandedAsync(uint wndId, bool isExpanded, CancellationToken cancellationToken = default);

    Task VerificationCheckedAsync(uint wndId, bool isChecked, CancellationToken cancellationToken = default);
}
