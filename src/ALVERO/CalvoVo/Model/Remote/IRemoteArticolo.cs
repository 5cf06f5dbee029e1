/*
 * Marks a shop product; it adds nothing to IRemoteEntity.
 */
namespace ALVERO.CalvoVo.Model.Remote;

public interface IRemoteArticolo : IRemoteEntity
{
}
