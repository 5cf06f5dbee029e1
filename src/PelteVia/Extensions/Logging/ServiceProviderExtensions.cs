using System.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace PelteVia.Extensions.Logging;

/// <summary>
/// Extension methods for creating loggers from a <see cref="IServiceProvider" />.
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)] // Hide from intellisense as the ILoggerFactory and ILogger<T> approach is recommended
public static class ServiceProviderExtensions
{
    /// <summary>
    /// Creates an <see cref="ILogger" /> with the given <c>type</c>.
    /// </summary>
    /// <param name="services">The services to get the <see cref="ILoggerFactory" /> from.</param>
    /// <param name="type">The type to create the <see cref="ILogger" />.</param>
    /// <returns>The <see cref="ILogger" />.</returns>
    public static ILogger CreateLogger(this IServiceProvider services, Type type)
    {
        // The null checks run before any lookup so a null receiver fails with
        // ArgumentNullException instead of a NullReferenceException from the call.
        if (services == null)
        {
            throw new ArgumentNullException(nameof(services));
        }
        if (type == null)
        {
            throw new ArgumentNullException(nameof(type));
        }

        // GetService returns null when no ILoggerFactory is registered, so the null-conditional
        // call falls through to NullLogger, which discards everything instead of throwing.
        return services.GetService<ILoggerFactory>()?.CreateLogger(type) ?? NullLogger.Instance;
    }

    /// <summary>
    /// Creates an <see cref="ILogger" /> with the given <c>categoryName</c>.
    /// </summary>
    /// <param name="services">The services to get the <see cref="ILoggerFactory" /> from.</param>
    /// <param name="categoryName">The category name to create the <see cref="ILogger" />.</param>
    /// <returns>The <see cref="ILogger" />.</returns>
    public static ILogger CreateLogger(this IServiceProvider services, string categoryName)
    {
        if (services == null)
        {
            throw new ArgumentNullException(nameof(services));
        }

        // categoryName is not checked here; a null or empty name goes to the factory unchanged.
        // Without a factory the result is NullLogger whatever the name is.
        return services.GetService<ILoggerFactory>()?.CreateLogger(categoryName) ?? NullLogger.Instance;
    }

    /// <summary>
    /// Creates an <see cref="ILogger&lt;T&gt;" /> using the <see cref="ILoggerFactory" /> from <c>services</c>.
    /// </summary>
    /// <typeparam name="T">The type used for category name for the logger.</typeparam>
    /// <param name="services">The services to get the <see cref="ILoggerFactory" /> from.</param>
    /// <returns>The <see cref="ILogger" />.</returns>
    public static ILogger<T> CreateLogger<T>(this IServiceProvider services)
    {
        if (services == null)
        {
            throw new ArgumentNullException(nameof(services));
        }

        // The fallback must be NullLogger<T> rather than NullLogger, because the return type is
        // ILogger<T>, which NullLogger does not implement.
        return services.GetService<ILoggerFactory>()?.CreateLogger<T>() ?? NullLogger<T>.Instance;
    }
}
