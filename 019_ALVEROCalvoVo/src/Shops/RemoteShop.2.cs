using ALVERO.CalvoVo.Data.Evo.Model;
using ALVERO.CalvoVo.Data.Evo.Sql;
using ALVERO.CalvoVo.Internals;
using PelteVia.Data;

namespace ALVERO.CalvoVo.Shops;

public abstract partial class RemoteShop
{
    private protected RemoteShop(EvoShopParameters parameters, ShopLoader shopLoader)
    {
        _parameters = parameters;
        _shopLoader = shopLoader;
        _failureOpts = Internals.CalvoVo.FailureOptions;
    }

    /// <summary>
    /// The mapping scope of the shop type over the scope opened by InitializeMappingScope, which it
    /// owns from then on.
    /// </summary>
    protected abstract BaseEvoCommerceMappingScope OnInitializeMappingScope(in DbCommandScopeOptions options);
}
