/*
 * Wraps ActivatorUtilities so that types can be constructed from the provider, and replaces the
 * value held in a registered Heap<T>. TrySwap reports through wasSwapped whether a Heap<T> exists.
 * Swap turns a missing heap into an exception. Both return the value that was replaced.
 */
using Microsoft.Extensions.DependencyInjection;
using System.ComponentModel;

namespace PelteVia.Extensions.DependencyInjection;

[EditorBrowsable(EditorBrowsableState.Never)]
public static class ServiceProviderExtensions
{
    /// <summary>
    /// Constructor arguments not found in parameters are taken from services; the type itself need
    /// not be registered.
    /// </summary>
    public static object Activate(this IServiceProvider services, Type serviceType, params object[] parameters)
    {
        return ActivatorUtilities.CreateInstance(services, serviceType, parameters);
    }

    public static T Activate<T>(this IServiceProvider services, params object[] parameters)
    {
        return ActivatorUtilities.CreateInstance<T>(services, parameters);
    }

    /// <summary>
    /// Uses the registered service when one exists, otherwise constructs a new instance.
    /// </summary>
    public static object GetServiceOrActivate(this IServiceProvider services, Type serviceType)
    {
        return ActivatorUtilities.GetServiceOrCreateInstance(services, serviceType);
    }

    public static T GetServiceOrActivate<T>(this IServiceProvider services)
    {
        return ActivatorUtilities.GetServiceOrCreateInstance<T>(services);
    }

    public static T? TrySwap<T>(
        this IServiceProvider serviceProvider,
        T? newValue,
        out bool wasSwapped
    ) where T : class
    {
        var swappableService = serviceProvider.GetService<Heap<T>>();
        wasSwapped = swappableService is not null;

        if (!wasSwapped)
        {
            // A null return is ambiguous: either no Heap<T> exists or the previous value was null.
            // wasSwapped tells the two cases apart.
            return null;
        }

        // The exchange is atomic, so when two threads swap at once each receives a different
        // previous value and neither write is lost.
        return Interlocked.Exchange(ref swappableService!.Value, newValue);
    }

    public static T? TrySwap<T>(
        this IServiceProvider serviceProvider,
        T? newValue
    ) where T : class
    {
        return serviceProvider.TrySwap(newValue, out _);
    }

    public static T? Swap<T>(
        this IServiceProvider serviceProvider,
        T? newValue
    ) where T : class
    {
        var oldValue = serviceProvider.TrySwap(newValue, out bool wasSwapped);

        if (!wasSwapped)
        {
            // Only reached when no Heap<T> is registered; a previous value of null is returned
            // normally.
            throw new InvalidOperationException($"Il servizio {typeof(T)} non può essere riassegnato.");
        }

        return oldValue;
    }
}
