/*
 * Standard buttons a dialog can show, each stored in one byte.
 */
namespace ALVERO.UI.Elements.Dialogs.Primitives;

public enum AlveroDialogCommonButton : byte
{
    Ok = 0,
    Yes = 1,
    No = 2,
    Cancel = 3,
    Retry = 4,
    Close = 5
}
