/*
 * Carries the result a dialog is closing with, plus an optional confirmation prompt that handlers
 * can set.
 */
using ALVERO.UI.Elements.Dialogs.Primitives;
using System;

namespace ALVERO.UI.Elements.Dialogs
{
    public sealed class AlveroDialogClosingEventArgs(AlveroDialogResult result) : EventArgs
    {
        public AlveroDialogResult Result { get; } = result;

        public string? ConfirmationPrompt { get; set; }
    }
}
