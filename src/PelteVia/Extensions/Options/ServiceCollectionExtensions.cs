using System.ComponentModel;
using PelteVia.Extensions.Options.Internals;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace PelteVia.Extensions.Options; 

#pragma warning disable
/// <summary>
/// Holds functions for modifying <see cref="Microsoft.Extensions.Options.Options"/> by using <see cref="IServiceProvider"/>.
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers a callback on configuring <see cref="IOptions{TOptions}"/> within <see cref="IServiceProvider"/>.
    /// </summary>
    /// <typeparam name="TOptions">The inner options type.</typeparam>
    /// <param name="serviceCollection">The service collection.</param>
    /// <param name="name">The optional instance name.</param>
    /// <param name="configure">The callback function.</param>
    /// <returns>The same instance of <see cref="IServiceCollection"/>.</returns>
    public static IServiceCollection Configure<TOptions>(this IServiceCollection serviceCollection, string? name, Action<IServiceProvider, TOptions> configure) where TOptions : class
    {
        // Each call adds another singleton rather than replacing one, so callbacks stack and run
        // in registration order. A null name matches every named instance.
        _ = serviceCollection.AddSingleton<IConfigureOptions<TOptions>>(services=>new ConfigureServicedNamedOptions<TOptions>(services, name, configure));

        return serviceCollection;
    }

    /// <summary>
    /// Registers a callback on configuring <see cref="IOptions{TOptions}"/> within <see cref="IServiceProvider"/>.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This function defines <see cref="Microsoft.Extensions.Options.Options.DefaultName"/> as name.
    /// </para>
    /// </remarks>
    /// <typeparam name="TOptions">The inner options type.</typeparam>
    /// <param name="serviceCollection">The service collection.</param>
    /// <param name="configure">The callback function.</param>
    /// <returns>The same instance of <see cref="IServiceCollection"/>.</returns>
    public static IServiceCollection Configure<TOptions>(this IServiceCollection serviceCollection, Action<IServiceProvider, TOptions> configure) where TOptions : class
    {
        // The callback targets only the default (empty-named) instance, so named instances are
        // left untouched.
        _ = serviceCollection.AddSingleton<IConfigureOptions<TOptions>>(services=>new ConfigureServicedNamedOptions<TOptions>(services, Microsoft.Extensions.Options.Options.DefaultName, configure));

        return serviceCollection;
    }

    /// <summary>
    /// Registers a callback on post-configuring <see cref="IOptions{TOptions}"/> within <see cref="IServiceProvider"/>.
    /// </summary>
    /// <typeparam name="TOptions">The inner options type.</typeparam>
    /// <param name="serviceCollection">The service collection.</param>
    /// <param name="name">The optional instance name.</param>
    /// <param name="postConfigure">The callback function.</param>
    /// <returns>The same instance of <see cref="IServiceCollection"/>.</returns>
    public static IServiceCollection PostConfigure<TOptions>(this IServiceCollection serviceCollection, string? name, Action<IServiceProvider, TOptions> postConfigure) where TOptions : class
    {
        // Post-configure callbacks run after every IConfigureOptions registration for the same
        // instance, so this sees the finished values. A null name applies to all instances.
        _ = serviceCollection.AddSingleton<IPostConfigureOptions<TOptions>>(services => new PostConfigureServicedNamedOptions<TOptions>(services, name, postConfigure));

        return serviceCollection;
    }

    /// <summary>
    /// Registers a callback on post-configuring <see cref="IOptions{TOptions}"/> within <see cref="IServiceProvider"/>.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This function defines <see cref="Microsoft.Extensions.Options.Options.DefaultName"/> as name.
    /// </para>
    /// </remarks>
    /// <typeparam name="TOptions">The inner options type.</typeparam>
    /// <param name="serviceCollection">The service collection.</param>
    /// <param name="postConfigure">The callback function.</param>
    /// <returns>The same instance of <see cref="IServiceCollection"/>.</returns>
    public static IServiceCollection PostConfigure<TOptions>(this IServiceCollection serviceCollection, Action<IServiceProvider, TOptions> postConfigure) where TOptions : class
    {
        // Limited to the default instance, the same as the default-name Configure overload.
        _ = serviceCollection.AddSingleton<IPostConfigureOptions<TOptions>>(services => new PostConfigureServicedNamedOptions<TOptions>(services, Microsoft.Extensions.Options.Options.DefaultName, postConfigure));

        return serviceCollection;
    }
}
#pragma warning restore
