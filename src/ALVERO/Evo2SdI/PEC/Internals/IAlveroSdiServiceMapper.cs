using PelteVia.SeTC;

namespace ALVERO.Evo2SdI.PEC.Internals;

/// <summary>
/// The SdI service mapped on a SeTC pipe: the service itself, and the mapping of its conventions.
/// </summary>
public interface IAlveroSdiServiceMapper : IAlveroSdiService, ISetcMapper
{
}
