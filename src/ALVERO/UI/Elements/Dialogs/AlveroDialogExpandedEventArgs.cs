/*
 * Immutable value carrying one boolean: the new expanded state.
 */
namespace ALVERO.UI.Elements.Dialogs
{
    public readonly record struct AlveroDialogExpandedEventArgs(bool Expanded);
}
