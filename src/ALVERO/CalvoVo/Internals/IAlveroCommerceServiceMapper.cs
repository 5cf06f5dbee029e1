using PelteVia.SeTC;

namespace ALVERO.CalvoVo.Internals;

/// <summary>
/// The commerce service mapped on a SeTC pipe: the service itself, and the mapping of its conventions.
/// </summary>
public interface IAlveroCommerceServiceMapper : IAlveroCommerceService, ISetcMapper
{
}
