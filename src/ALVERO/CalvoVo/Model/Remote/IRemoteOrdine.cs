/*
 * Remote order carrying a string Reference alongside its RemoteId.
 */
namespace ALVERO.CalvoVo.Model.Remote;

public interface IRemoteOrdine : IRemoteEntity
{
    #region Properties

    string Reference { get; }
    #endregion
}
