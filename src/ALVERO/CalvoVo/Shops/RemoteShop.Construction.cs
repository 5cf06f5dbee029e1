using ALVERO.CalvoVo.Data.Evo.Model;
using ALVERO.CalvoVo.Data.Evo.Sql;
using ALVERO.CalvoVo.Exceptions.Internals;
using ALVERO.CalvoVo.Internals;
using ALVERO.CalvoVo.Shops.Contexts.Internals;
using ALVERO.Resilience;
using Microsoft.Extensions.Logging;
using PelteVia.Data;
using PelteVia.Threading;

namespace ALVERO.CalvoVo.Shops;

public abstract partial class RemoteShop
{
    private protected RemoteShop(EvoShopParameters parameters, ShopLoader shopLoader)
    {
        _parameters = parameters;
        _shopLoader = shopLoader;
        _failureOpts = ALVERO.CalvoVo.Internals.CalvoVo.FailureOptions;
    }

    /// <summary>
    /// The mapping scope of the shop type over the scope opened by InitializeMappingScope, which it
    /// owns from then on.
    /// </summary>
    protected abstract BaseEvoCommerceMappingScope OnInitializeMappingScope(in DbCommandScopeOptions options);

    /// <summary>
    /// One data step (load or save) of a publish attempt. An entity changed in Evo after the
    /// snapshot would be found changed by every further attempt, so its attempts end here.
    /// </summary>
    private static async LibValueTask RunDataOperationAsync(AlveroAsyncRetryContext retryContext,
        IPooledShopPublishEntityContext context, Func<Task> operation)
    {
        try
        {
            await operation().ConfigureAwait(false);
        }
        catch (OutdatedEntityException ex)
        {
            context.Log.LogInformation("[{Entity}] {Message}", context.Entity.ToCompactString(), ex.Message);
            retryContext.Abort(throwException: false);
            throw;
        }
    }
}
