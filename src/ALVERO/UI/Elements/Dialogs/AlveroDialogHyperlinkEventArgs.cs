/*
 * Cancelable event data carrying a single hyperlink target string, HRef.
 */
using System.ComponentModel;

namespace ALVERO.UI.Elements.Dialogs
{
    public sealed class AlveroDialogHyperlinkEventArgs(string hRef): CancelEventArgs
    {
        public string HRef { get; } = hRef;
    }
}
