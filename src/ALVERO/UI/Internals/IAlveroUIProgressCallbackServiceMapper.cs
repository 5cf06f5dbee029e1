using PelteVia.SeTC;

namespace ALVERO.UI.Internals;

/// <summary>
/// The progress callbacks mapped on a SeTC pipe: the service itself, and the mapping of its conventions.
/// </summary>
internal interface IAlveroUIProgressCallbackServiceMapper : IAlveroUIProgressCallbackService, ISetcMapper
{
}
