/*
 * Extends IBaseArticolo with a HasColori flag and a read-only, ordered list of IVarianteArticolo.
 */
namespace ALVERO.CalvoVo.Model;

public interface IArticolo : IBaseArticolo
{
	#region Properties

	bool HasColori { get; }
	IReadOnlyList<IVarianteArticolo> Varianti { get; }

	#endregion
}
