/*
 * Maps the open generic Lazy<> to LazyService<> as transient, so each resolved Lazy<X> is a new
 * LazyService<X>.
 */
using PelteVia.Extensions.DependencyInjection.Internals;
using Microsoft.Extensions.DependencyInjection;
using System.ComponentModel;

namespace PelteVia.Extensions.DependencyInjection;

[EditorBrowsable(EditorBrowsableState.Never)]
public static class LazyServiceCollectionExtensions
{
    public static IServiceCollection AddLazyInitialization(this IServiceCollection serviceCollection)
    {
        serviceCollection.AddTransient(typeof(Lazy<>), typeof(LazyService<>));
        return serviceCollection;
    }
}
