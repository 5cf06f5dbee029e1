/*
 * Delegate that builds a RemoteShop from shop parameters and a service provider.
 */
using ALVERO.CalvoVo.Data.Evo.Model;

namespace ALVERO.CalvoVo.Shops;

public delegate RemoteShop RemoteShopBuilder(EvoShopParameters parameters, IServiceProvider services);
