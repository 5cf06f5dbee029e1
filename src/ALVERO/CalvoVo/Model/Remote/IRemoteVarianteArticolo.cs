/*
 * Remote variant whose Parent remote article is nullable and can be set after creation.
 */
namespace ALVERO.CalvoVo.Model.Remote;

public interface IRemoteVarianteArticolo : IRemoteEntity
{
	#region Properties

	IRemoteArticolo? Parent { get; set; }

	#endregion
}
