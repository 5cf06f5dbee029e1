/*
 * Members shared by every shop context. These are a logger, a root object, the service provider,
 * the shop parameters and the cancellation token of the running operation.
 */
using ALVERO.CalvoVo.Data.Evo.Model;
using Microsoft.Extensions.Logging;

namespace ALVERO.CalvoVo.Shops.Contexts;

public interface IBaseShopContext
{
	#region Properties

	ILogger Log { get; }
	object RootObject { get; }

	IServiceProvider Services { get; }

	EvoShopParameters ShopParameters { get; }

	CancellationToken OperationCanceled { get; }
	#endregion
}
