using Microsoft.Extensions.DependencyInjection;

namespace PelteVia.Extensions.DependencyInjection;

public partial class AliasedServiceDescriptor
{
    /// <summary>
    /// Registers <paramref name="aliasType"/> as a second name for <paramref name="destination"/>; without
    /// <paramref name="aliasLifetime"/> the alias lives as long as its destination.
    /// </summary>
    public AliasedServiceDescriptor(Type aliasType, ServiceDescriptor destination, ServiceLifetime? aliasLifetime = null)
        : base(aliasType, CreateAliasFactory(aliasType, destination, out var lifetime), aliasLifetime ?? lifetime)
    {
        Destination = destination;
    }
}
