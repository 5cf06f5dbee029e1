using ALVERO.CalvoVo.Data.Evo.Model;

namespace ALVERO.CalvoVo.Shops.Contexts;

public interface IBaseShopContext
{
	#region Properties

	ILogger Log { get; }
	object RootObject { get; }

	IServiceProvider Services { get; }

	EvoShopParameters ShopParameters { get; }

	/// <summary>
	/// A token, not a flag: check it or pass it on.
	/// </summary>
	CancellationToken OperationCanceled { get; }
	#endregion
}
