using PelteVia.SeTC;

namespace ALVERO.Data.Backup.Internals;

/// <summary>
/// The backup service mapped on a SeTC pipe: the service itself, and the mapping of its conventions.
/// </summary>
public interface IAlveroBackupServiceMapper : IAlveroBackupService, ISetcMapper
{
}
