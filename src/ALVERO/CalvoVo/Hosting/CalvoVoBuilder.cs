/*
 * Registers the core services as singletons when the builder is constructed, then collects remote
 * shop factories. Each Add overload ends in a RemoteShopBuilder registration whose factory creates
 * a shop only for matching parameter types.
 */
using ALVERO.CalvoVo.Shops.Internals;
using ALVERO.Hosting;
using PelteVia.Extensions.DependencyInjection;

using Microsoft.Extensions.DependencyInjection;

namespace ALVERO.CalvoVo.Hosting ;

/// <summary>
/// As a readonly struct, each returned copy shares the same service collection, so chained and
/// discarded results register into the same services.
/// </summary>
public readonly struct CalvoVoBuilder
{
    public IServiceCollection Services { get; }
    
    public CalvoVoBuilder(IServiceCollection services)
    {
        Services = services;

        services.AddSingleton<CalvoVo.Internals.EvoImageLoader>();
        services.AddSingleton<CalvoVo.Internals.ShopLoader>();
        services.AddSingleton<CalvoVo.Internals.ShopLogger>() ;
        
        services.AddSingleton<CalvoVo.Internals.CalvoVo>();
        // ICalvoVo resolves to the same singleton registered above, not a second instance.
        services.AddAlias<ICalvoVo, CalvoVo.Internals.CalvoVo>() ;
        
        services.AddShopServices() ;
        services.AddEvoMigrator<ALVERO.CalvoVo.Data.Evo.Internals.EvoDbCommerceMigrator>() ;
    }

    public CalvoVoBuilder Add(Shops.RemoteShopBuilder shopBuilder) 
    {
        // Each call adds one more RemoteShopBuilder registration and does not replace an earlier
        // one.
        Services.AddSingleton(shopBuilder);

        return this ;
    }

    public CalvoVoBuilder Add(Type remoteShopType, params int[] supportedTypeIds)
    {
        // With ids 1 and 2, parameters with Tipo 3 make the factory return null, and Tipo 2
        // activates remoteShopType with the parameters; an empty id list always yields null.
        Add(new Shops.RemoteShopBuilder((parameters, services) => supportedTypeIds.Contains(parameters.Tipo) ? (Shops.RemoteShop)services.Activate(remoteShopType, parameters) : null)) ;
        return this ;
    }

    public CalvoVoBuilder Add<TRemoteShop>(params int[] supportedTypeIds)
        where TRemoteShop : Shops.RemoteShop
        => Add(typeof(TRemoteShop), supportedTypeIds);
}
