/*
 * Registers a swappable service: a Heap<T> holder, singleton or scoped, plus a transient T
 * registration that reads the holder's current value on every resolution. With
 * auto-initialization, or with a factory, the first resolution of an empty holder creates T and
 * stores it atomically. Without either, resolution returns whatever the holder contains, including
 * null. The Swap methods in ServiceProviderExtensions change the holder, and later resolutions of
 * T see the new value. The TryAdd variants skip each of the two registrations separately when its
 * service type is already registered.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using System.ComponentModel;

namespace PelteVia.Extensions.DependencyInjection;

[EditorBrowsable(EditorBrowsableState.Never)]
public static class SwappableServiceCollectionExtensions
{
    public static void AddSwappableSingleton<T>(
        this IServiceCollection serviceCollection,
        T? initialValue = default,
        bool autoInitialize = true
    ) where T : class
    {
        // Registers one Heap<T> instance created now, so all scopes share the value and see each
        // other's swaps.
        serviceCollection
            .AddSingleton(new Heap<T>(initialValue))
            .AddHeapResolver<T>(autoInitialize);
    }

    public static void AddSwappableScoped<T>(
        this IServiceCollection serviceCollection,
        T? initialValue = default,
        bool autoInitialize = true
    ) where T : class
    {
        // Each scope gets its own Heap<T> starting from the same initialValue, so a swap in one
        // scope is not seen by others.
        serviceCollection
            .AddScoped(_ => new Heap<T>(initialValue))
            .AddHeapResolver<T>(autoInitialize);
    }

    public static void AddSwappableScoped<T>(
        this IServiceCollection serviceCollection,
        Func<IServiceProvider, T> initFactory
    ) where T : class
    {
        // The heap starts empty, and the first resolution of T in each scope runs initFactory.
        serviceCollection
            .AddScoped(_ => new Heap<T>())
            .AddHeapResolver(initFactory);
    }

    public static void TryAddSwappableSingleton<T>(
        this IServiceCollection serviceCollection,
        T? initialValue = default,
        bool autoInitialize = true
    ) where T : class
    {
        // If Heap<T> was already registered it is kept, yet the resolver may still be added, and
        // the reverse also holds.
        serviceCollection.TryAddSingleton(new Heap<T>(initialValue));
        serviceCollection.TryAddHeapResolver<T>(autoInitialize);
    }

    public static void TryAddSwappableScoped<T>(
        this IServiceCollection serviceCollection,
        T? initialValue = default,
        bool autoInitialize = true
    ) where T : class
    {
        serviceCollection.TryAddScoped(_ => new Heap<T>(initialValue));
        serviceCollection.TryAddHeapResolver<T>(autoInitialize);
    }

    public static void TryAddSwappableScoped<T>(
        this IServiceCollection serviceCollection,
        Func<IServiceProvider, T> initFactory
    ) where T : class
    {
        serviceCollection.TryAddScoped(_ => new Heap<T>());
        serviceCollection.TryAddHeapResolver(initFactory);
    }

    private static void AddHeapResolver<T>(
        this IServiceCollection serviceCollection,
        Func<IServiceProvider, T> factory
    ) where T : class
    {
        serviceCollection.AddTransient(InitializingFactory(factory));
    }

    private static void AddHeapResolver<T>(
        this IServiceCollection serviceCollection,
        bool autoInitialize
    ) where T : class
    {
        // Transient, so each resolution reads the heap again: a later swap reaches future
        // resolutions but not instances already injected.
        serviceCollection.AddTransient<T>(autoInitialize ? AutoInitializingFactory<T> : NonInitializingFactory<T>);
    }

    private static void TryAddHeapResolver<T>(
        this IServiceCollection serviceCollection,
        Func<IServiceProvider, T> factory
    ) where T : class
    {
        serviceCollection.TryAddTransient(InitializingFactory(factory));
    }

    private static void TryAddHeapResolver<T>(
        this IServiceCollection serviceCollection,
        bool autoInitialize
    ) where T : class
    {
        serviceCollection.TryAddTransient<T>(autoInitialize ? AutoInitializingFactory<T> : NonInitializingFactory<T>);
    }

    private static T AutoInitializingFactory<T>(IServiceProvider services) where T : class
    {
        // Constructs T through ActivatorUtilities, with its constructor arguments taken from the
        // provider.
        return services.Initialize(() => services.Activate<T>());
    }

    private static Func<IServiceProvider, T> InitializingFactory<T>(Func<IServiceProvider, T> factory) where T : class
    {
        return services => services.Initialize(() => factory(services));
    }

    private static T Initialize<T>(this IServiceProvider services, Func<T> factory) where T : class
    {
        // Throws if no Heap<T> is registered, which can happen when only the resolver was added by
        // a TryAdd call.
        var swappableService = services.GetRequiredService<Heap<T>>();
        // Comparing with null and writing null leaves the field unchanged and returns its current
        // value, making this an atomic read.
        var currentValue = Interlocked.CompareExchange(ref swappableService.Value, null, null);

        if (currentValue is not null)
        {
            return currentValue;
        }

        // Two threads can both find the heap empty and both run the factory; the first value
        // stored wins and is returned to both, and the loser's own result is disposed below.
        var newValue = factory();
        // Stores newValue only if the heap is still empty, and returns what was there before the
        // attempt.
        var oldValue = Interlocked.CompareExchange(ref swappableService.Value, newValue, null);
        if (oldValue is null)
        {
            return newValue;
        }

        // Only the first matching case runs, so an object that implements both IDisposable and
        // IAsyncDisposable gets Dispose only.
        switch (newValue)
        {
            case IDisposable disposableResolver:
                disposableResolver.Dispose();
                break;
            case IAsyncDisposable asyncDisposableResolver:
                asyncDisposableResolver.DisposeAsync();
                break;
            case ILibAsyncDisposable libAsyncDisposableResolver:
                libAsyncDisposableResolver.DisposeAsync();
                break;
        }

        return oldValue;
    }

    /// <summary>
    /// Never creates a value: returns the heap's current content, which is null until something
    /// sets it.
    /// </summary>
    private static T? NonInitializingFactory<T>(IServiceProvider services) where T : class
    {
        var swappableService = services.GetRequiredService<Heap<T>>();
        return Interlocked.CompareExchange(ref swappableService.Value, null, null);
    }
}
