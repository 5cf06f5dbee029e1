/*
 * Registers one service type as an alias for an already registered service: CreateAliasFactory
 * checks that the destination's service type can be assigned to the alias type, copies the
 * destination's lifetime, and returns a factory that resolves the destination's service type from
 * the provider. AliasType and Destination expose the alias type and the aliased descriptor.
 */
using System.ComponentModel;
using Microsoft.Extensions.DependencyInjection;

namespace PelteVia.Extensions.DependencyInjection;

public partial class AliasedServiceDescriptor : ServiceDescriptor
{
    public Type AliasType => ServiceType;

    public ServiceDescriptor Destination { get; }

    /// <summary>
    /// Hides the inherited name from IntelliSense and marks it obsolete, steering callers to
    /// AliasType, which returns the same value.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    [Obsolete($"Preferire {nameof(AliasType)}")]
    public new Type ServiceType => base.ServiceType;

    private static Func<IServiceProvider, object> CreateAliasFactory(
        Type aliasType,
        ServiceDescriptor destination,
        out ServiceLifetime lifetime
    )
    {
        if (destination == null)
        {
            throw new ArgumentNullException(nameof(destination));
        }

        var destinationType = destination.ServiceType;

        // For example, aliasing IFoo to Foo passes when Foo implements IFoo; aliasing Foo to IFoo
        // throws.
        if (!aliasType.IsAssignableFrom(destinationType))
        {
            throw IncompatibleDestinationType(aliasType, destinationType);
        }

        lifetime = destination.Lifetime;

        // Resolves by type rather than by Destination itself, so the provider returns whatever is
        // registered for that type at resolution time, which is the last registration if there are
        // several.
        return services =>
            services.GetRequiredService(destinationType);
    }

    /// <summary>
    /// The parameter name reported is "destinationType", not the caller's argument name.
    /// </summary>
    private static ArgumentException IncompatibleDestinationType(Type aliasType, Type destinationType)
    {
        return new ArgumentException(
            $"Il tipo {destinationType} dev'essere assegnabile a {aliasType} " +
            "per poter essere registrato come alias.",
            nameof(destinationType)
        );
    }
}
