using PelteVia.SeTC;

namespace ALVERO.UI.Internals;

/// <summary>
/// The dialog callbacks mapped on a SeTC pipe: the service itself, and the mapping of its conventions.
/// </summary>
internal interface IAlveroUIDialogCallbackServiceMapper : IAlveroUIDialogCallbackService, ISetcMapper
{
}
