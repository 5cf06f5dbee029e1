/*
 * Immutable value carrying one boolean: the verification checkbox's checked state.
 */
namespace ALVERO.UI.Elements.Dialogs
{
    public readonly record struct AlveroDialogVerificationEventArgs(bool Checked);
}
