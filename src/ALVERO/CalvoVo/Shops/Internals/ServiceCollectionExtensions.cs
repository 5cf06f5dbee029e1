/*
 * Registers the shop services. RemoteShop and the operation context are swappable scoped, the
 * shop's parameters are transient, and the context interfaces are aliases.
 */
using EvoWorkhorse.Abstractions.Data;

using ALVERO.CalvoVo.Data.Evo.Model;
using ALVERO.CalvoVo.Shops.Contexts;
using ALVERO.CalvoVo.Shops.Contexts.Internals;

using PelteVia.Extensions.DependencyInjection;

using Microsoft.Extensions.DependencyInjection;

namespace ALVERO.CalvoVo.Shops.Internals;

internal static class ServiceCollectionExtensions
{
    public static void AddShopServices(this IServiceCollection serviceCollection)
    {
        serviceCollection.AddSwappableScoped<RemoteShop>();

        // The parameters are resolved from the current scoped RemoteShop each time, so they follow
        // any swap.
        serviceCollection.
            AddTransient(services => services.GetRequiredService<RemoteShop>().Parameters);

        serviceCollection.AddSwappableScoped<BaseShopOperationContext>();
        serviceCollection.AddAlias<IShopContext, BaseShopOperationContext>();
        serviceCollection.AddAlias<IShopInitContext, BaseShopOperationContext>();
        // The scoped context is cast with as, so ShopPublishContext resolves to null when the
        // registered context is a different subclass.
        serviceCollection.AddScoped(services => services.GetService<BaseShopOperationContext>() as ShopPublishContext);
        serviceCollection.AddAlias<IShopPublishRootContext, ShopPublishContext>();
    }
}
