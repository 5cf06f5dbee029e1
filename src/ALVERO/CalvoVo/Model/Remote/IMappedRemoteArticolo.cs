namespace ALVERO.CalvoVo.Model.Remote;

/// <summary>
/// A shop product linked to a local Articolo (LocalId).
/// </summary>
public interface IMappedRemoteArticolo : IMappedRemoteEntity, IRemoteArticolo
{
}
