/*
 * Marks a shop category; it adds nothing to IRemoteEntity.
 */
namespace ALVERO.CalvoVo.Model.Remote;

public interface IRemoteCategoria : IRemoteEntity
{
}
