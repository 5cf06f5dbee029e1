/*
 * Adds the outcome to the options: the chosen custom button, the checkbox state and the result.
 */
namespace ALVERO.UI.Elements.Dialogs;

using ALVERO.UI.Elements.Dialogs.Primitives;

public interface IAlveroDialogState : IAlveroDialogOptions
{
    AlveroDialogButton? Button { get; }

    bool VerificationChecked { get; }

    AlveroDialogResult Result { get; }
}
