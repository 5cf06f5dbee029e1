/*
 * Provides lookups of service descriptors by exact service type. GetDescriptor returns the last
 * match, or null, and GetRequiredDescriptor turns a missing registration into an exception.
 */
using Microsoft.Extensions.DependencyInjection;
using System.ComponentModel;

namespace PelteVia.Extensions.DependencyInjection;

[EditorBrowsable(EditorBrowsableState.Never)]
public static class ServiceCollectionExtensions
{
    public static IEnumerable<ServiceDescriptor> GetDescriptors(this IServiceCollection collection, Type serviceType)
    {
        if (serviceType == null)
        {
            throw new ArgumentNullException(nameof(serviceType));
        }

        // Compares service types for exact equality, so a descriptor registered under a base type
        // or interface does not match. The query is lazy and is evaluated again each time it is
        // enumerated.
        return collection.Where(sd => sd.ServiceType == serviceType);
    }

    public static IEnumerable<ServiceDescriptor> GetDescriptors<TService>(this IServiceCollection collection)
    {
        return collection.GetDescriptors(typeof(TService));
    }

    public static ServiceDescriptor? GetDescriptor(this IServiceCollection collection, Type serviceType)
    {
        // Takes the last match, the same one the container resolves when a type is registered
        // several times.
        return collection.GetDescriptors(serviceType).LastOrDefault();
    }

    public static ServiceDescriptor? GetDescriptor<TService>(this IServiceCollection collection)
    {
        return collection.GetDescriptor(typeof(TService));
    }

    public static ServiceDescriptor GetRequiredDescriptor(this IServiceCollection collection, Type serviceType)
    {
        // Raises InvalidOperationException when the type has no registration.
        return collection.GetDescriptor(serviceType) ??
            throw new InvalidOperationException($"Servizio {serviceType} non presente nella raccolta.");
    }

    public static ServiceDescriptor GetRequiredDescriptor<TService>(this IServiceCollection collection)
    {
        return collection.GetRequiredDescriptor(typeof(TService));
    }
}
