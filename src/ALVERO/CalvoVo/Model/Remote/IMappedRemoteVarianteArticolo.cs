namespace ALVERO.CalvoVo.Model.Remote;

/// <summary>
/// A shop variation linked to a local variant (LocalId).
/// </summary>
public interface IMappedRemoteVarianteArticolo : IMappedRemoteEntity, IRemoteVarianteArticolo
{
}
