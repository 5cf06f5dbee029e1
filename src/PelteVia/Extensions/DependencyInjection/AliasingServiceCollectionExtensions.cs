/*
 * Adds alias registrations to a service collection. Each destination is looked up through
 * GetRequiredDescriptor or GetDescriptor, which pick the last descriptor for that type, and is
 * wrapped in an AliasedServiceDescriptor. AddAlias always appends one. TryAddAlias returns false
 * instead of throwing when the destination is missing, and also when the same alias already
 * exists.
 */
using PelteVia.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using System.ComponentModel;

namespace PelteVia.Extensions.DependencyInjection;

[EditorBrowsable(EditorBrowsableState.Never)]
public static class AliasingServiceCollectionExtensions
{
    public static IServiceCollection AddAlias<TService>(
        this IServiceCollection serviceCollection,
        Type destinationType,
        ServiceLifetime? aliasLifetime = null
    ) where TService : class
    {
        // Throws InvalidOperationException when destinationType has not been registered yet, so
        // the destination must be added before its alias.
        ServiceDescriptor descriptor = serviceCollection.GetRequiredDescriptor(destinationType);

        serviceCollection.Add(new AliasedServiceDescriptor(
            typeof(TService),
            descriptor,
            aliasLifetime
        ));

        return serviceCollection;
    }

    /// <summary>
    /// The TActualService : TService constraint catches incompatible pairs at compile time, before
    /// the descriptor's runtime check.
    /// </summary>
    public static IServiceCollection AddAlias<TService, TActualService>(
        this IServiceCollection serviceCollection,
        ServiceLifetime? aliasLifetime = null
    ) where TService : class where TActualService : TService
    {
        return serviceCollection.AddAlias<TService>(typeof(TActualService), aliasLifetime);
    }

    public static bool TryAddAlias<TService>(
        this IServiceCollection serviceCollection,
        Type actualType,
        ServiceLifetime? aliasLifetime = null
    ) where TService : class
    {
        if (serviceCollection == null)
        {
            throw new ArgumentNullException(nameof(serviceCollection));
        }

        if (actualType == null)
        {
            throw new ArgumentNullException(nameof(actualType));
        }

        // Returns null rather than throwing when nothing is registered, which makes the method
        // return false.
        var actualDescriptor = serviceCollection.GetDescriptor(actualType);

        if (actualDescriptor == null)
        {
            return false;
        }

        var aliasType = typeof(TService);

        // Duplicates are matched on the alias type and the destination's service type only. A
        // second call for the same pair with a different aliasLifetime still returns false.
        if (
            serviceCollection
                .OfType<AliasedServiceDescriptor>()
                .Any(asd => asd.AliasType == aliasType && asd.Destination.ServiceType == actualType)
        )
        {
            return false;
        }

        serviceCollection.Add(new AliasedServiceDescriptor(aliasType, actualDescriptor, aliasLifetime));
        return true;
    }

    public static void TryAddAlias<TService, TActualService>(
        this IServiceCollection serviceCollection,
        ServiceLifetime? aliasLifetime = null
    ) where TService : class where TActualService : TService
    {
        // The bool result is dropped, so callers of this overload cannot tell whether the alias
        // was added.
        serviceCollection.TryAddAlias<TService>(typeof(TActualService), aliasLifetime);
    }
}
