namespace ALVERO.CalvoVo.Model.Remote;

/// <summary>
/// A shop category linked to a local Categoria (LocalId).
/// </summary>
public interface IMappedRemoteCategoria : IMappedRemoteEntity, IRemoteCategoria
{
}
