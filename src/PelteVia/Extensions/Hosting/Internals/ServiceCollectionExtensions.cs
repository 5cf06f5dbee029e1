using System;
using System.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;

using PelteVia.Extensions.DependencyInjection;

namespace PelteVia.Extensions.Hosting.Internals;
/*
\=======================================================
| Determinazione di un `IHostLifetime` per la libreria. |
\=======================================================
*/

// Oltre ad aggiungere e rimuovere i servizi personalizzati dalla collezione dei servizi,
//    è necessario assicurarci che non venga utilizzato l'IHostLifetime di default,
//    bensì la nostra istanza.
[EditorBrowsable(EditorBrowsableState.Never)]
public static class ServiceCollectionExtensions
{
    public static IServiceCollection UseHostLifetime<THostLifetime>(this IServiceCollection serviceCollection)
        where THostLifetime : class, IHostLifetime
    {
        if (serviceCollection is null) throw new ArgumentNullException(nameof(serviceCollection));
        // Any IHostLifetime registered earlier, including the host's default, is removed first, so
        // that only this one is resolved.
        serviceCollection.RemoveAll<IHostLifetime>();
        serviceCollection.AddSingleton<THostLifetime>();
        // The alias makes IHostLifetime resolve to the same singleton as THostLifetime, so both
        // lookups share one instance.
        serviceCollection.AddAlias<IHostLifetime, THostLifetime>();
        return serviceCollection;
    }
}
