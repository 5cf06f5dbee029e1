/*
 * Localized category with a description, an image and a remote mapping. Parent is nullable, so a
 * chain of parents ends at a category with no parent.
 */
using ALVERO.CalvoVo.Model.Primitives;
using ALVERO.CalvoVo.Model.Remote;

namespace ALVERO.CalvoVo.Model;

public interface ICategoria : IBaseLocalizedEntity
{
	#region Properties

	/// <summary>
	/// Null for a category with no parent.
	/// </summary>
	ICategoria? Parent { get; }
	ILocalized<string> Descrizione { get; }
	EvoImageFile Immagine { get; }
	IMappedRemoteCategoria Mapping { get; }

	#endregion
	#region Methods

	string ToString(bool includeMetadata = true);

	#endregion
}
