/*
 * Entity held on the remote shop, identified by an untyped, nullable RemoteId.
 */
namespace ALVERO.CalvoVo.Model.Remote;

public interface IRemoteEntity
{
	#region Properties

	object? RemoteId { get; }

	#endregion
}
