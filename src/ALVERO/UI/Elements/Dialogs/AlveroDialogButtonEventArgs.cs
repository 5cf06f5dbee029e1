/*
 * Carries the clicked dialog button in event data that handlers can cancel.
 */
using System.ComponentModel;

namespace ALVERO.UI.Elements.Dialogs
{
    public sealed class AlveroDialogButtonEventArgs(AlveroDialogButton button) : CancelEventArgs
    {
        public AlveroDialogButton Button { get; } = button;
    }
}
