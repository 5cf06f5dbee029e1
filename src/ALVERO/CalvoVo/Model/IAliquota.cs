/*
 * Local aliquota entity exposing Nome, a decimal Valore and its mapping to the remote shop.
 */
using ALVERO.CalvoVo.Model.Remote;

namespace ALVERO.CalvoVo.Model;

public interface IAliquota : IBaseEntity
{
	#region Properties

	IMappedRemoteAliquota Mapping { get; }

	string Nome { get; }
	decimal Valore { get; }

	#endregion
}
