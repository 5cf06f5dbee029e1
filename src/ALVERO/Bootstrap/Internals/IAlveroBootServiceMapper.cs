using PelteVia.SeTC;

namespace ALVERO.Bootstrap.Internals;

/// <summary>
/// The boot service mapped on a SeTC pipe: the service itself, and the mapping of its conventions.
/// </summary>
internal interface IAlveroBootServiceMapper : IAlveroBootService, ISetcMapper
{
}
