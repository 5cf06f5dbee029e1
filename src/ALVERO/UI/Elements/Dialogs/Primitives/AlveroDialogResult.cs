/*
 * Outcomes a shown dialog can report, with None (0) as the default.
 */
namespace ALVERO.UI.Elements.Dialogs.Primitives;

public enum AlveroDialogResult
{
    None        = 0,
    Ok          = 1,
    Cancel      = 2,
    /// <summary>
    /// Stop below has this same value 3, so a result of 3 cannot tell the two apart.
    /// </summary>
    Abort       = 3,
    Retry       = 4,
    Ignore      = 5,
    Yes         = 6,
    No          = 7,
    Close       = 8,
    Help        = 9,
    TryAgain    = 10,
    Continue    = 11,
    All         = 12,
    NoToAll     = 13,
    YesToAll    = 14,
    /// <summary>
    /// Stopping the operation is aborting it.
    /// </summary>
    Stop        = Abort
}
