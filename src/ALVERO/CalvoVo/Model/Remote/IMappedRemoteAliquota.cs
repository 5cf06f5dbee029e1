namespace ALVERO.CalvoVo.Model.Remote;

/// <summary>
/// A shop tax rate linked to a local Aliquota (LocalId).
/// </summary>
public interface IMappedRemoteAliquota : IMappedRemoteEntity, IRemoteAliquota
{
}
