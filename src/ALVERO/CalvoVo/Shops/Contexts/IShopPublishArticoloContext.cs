using ALVERO.CalvoVo.Data.Evo.Model;
using System.Collections.Generic;

using ALVERO.CalvoVo.Model;
using ALVERO.CalvoVo.Model.Remote;

namespace ALVERO.CalvoVo.Shops.Contexts;

public interface IShopPublishArticoloContext : IShopPublishEntityContext
{
	#region Properties

	/// <summary>
	/// Mutable, so each published variant's remote counterpart can be recorded.
	/// </summary>
	IDictionary<IVarianteArticolo, IRemoteVarianteArticolo> Varianti { get; }

	/// <summary>
	/// The catalogue the article is published from: the shop's ERP parameters.
	/// </summary>
	EvoShopParameters Catalog => ShopParameters;
	#endregion
}
