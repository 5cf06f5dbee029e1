namespace ALVERO.UI.Elements.Dialogs.Primitives;

/// <summary>
/// None vale 0, quindi è il valore predefinito.
/// </summary>
public enum AlveroDialogIcon : byte
{
    None        = 0,
    Warning     = 1,
    Error       = 2,
    Information = 3,
    Shield      = 4,
}
