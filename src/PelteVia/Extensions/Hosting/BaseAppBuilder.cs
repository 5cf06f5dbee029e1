/*
 * Wraps a HostApplicationBuilder and exposes its configuration, environment, logging and service
 * collection. It hooks container setup so that, when the host is built, each registered
 * IHostedService is replaced by a WrappedHostService with the same lifetime. At that point the
 * current AppServiceException subscribers are also registered as a singleton. Constructors install
 * this hook first and then apply the default logging setup.
 */
using System;
using System.Linq;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using PelteVia.Extensions.Hosting.Internals;
using PelteVia.Extensions.DependencyInjection;
using PelteVia.Extensions.Logging;
using PelteVia.Extensions.Logging.Relational;
using PelteVia.Linq;
using PelteVia.Logging;

namespace PelteVia.Extensions.Hosting;

public abstract class BaseAppBuilder : IAppBuilder
{
    private readonly HostApplicationBuilder _hab;

    #region Inizializzazione

    private BaseAppBuilder(HostApplicationBuilder hostAppBuilder)
    {
        // Rende disponibile la configurazione LazyResolve, segue la configurazione dei servizi dell'applicazione.
        _hab = hostAppBuilder;
        // The lambda runs when the container is built, not now, so hosted services added after
        // construction are still wrapped; AppServiceException is read at that moment, so
        // subscribers must attach before Build.
        _hab.ConfigureContainer(new DefaultServiceProviderFactory(), (services) => ConfigureEvoContainer(services, AppServiceException));
    }

    public BaseAppBuilder(HostApplicationBuilderSettings settings) : this(new HostApplicationBuilder(settings))
    {
        // A null settings object counts as defaults enabled, since a null DisableDefaults becomes
        // false.
        ConfigureEvoDefaults(this, !(settings?.DisableDefaults ?? false));
    }

    /// <summary>
    /// A null args array falls back to the process arguments.
    /// </summary>
    public BaseAppBuilder(string[] args, bool registerDefaultServices = true) : this(new HostApplicationBuilder(args ?? GetCommandLineArgs()))
    {
        ConfigureEvoDefaults(this, registerDefaultServices);
    }

    #endregion

    #region Proprietà

    public ConfigurationManager Configuration => _hab.Configuration;
    public IHostEnvironment Environment => _hab.Environment;
    public ILoggingBuilder Logging => _hab.Logging;
    public IServiceCollection Services => _hab.Services;

    #endregion

    #region Eventi

    public event EventHandler<AppServiceExceptionEventArgs> AppServiceException;

    #endregion

    #region Comodità

    /// <summary>
    /// Calling this replaces the container setup installed by the private constructor, so the
    /// wrapping and handler registration are repeated here before the caller's configure runs.
    /// </summary>
    public void ConfigureContainer<TContainerBuilder>(
        IServiceProviderFactory<TContainerBuilder> factory,
        Action<TContainerBuilder> configure = null
    ) where TContainerBuilder : IServiceCollection =>
        _hab.ConfigureContainer(factory, (services) =>
        {
            ConfigureEvoContainer(services, AppServiceException);
            configure?.Invoke(services);
        });

    #endregion

    #region Metodi abbreviati

    protected virtual IHost BuildHost() => _hab.Build();

    /// <summary>
    /// Skip(1) drops the first element, the executable path, so only the user arguments remain.
    /// </summary>
    public static string[] GetCommandLineArgs() => System.Environment.GetCommandLineArgs().Skip(1).AsArray();

    public static void ConfigureEvoDefaults(IAppBuilder appBuilder, bool registerDefaultServices = true)
    {
        // Aggiunge di default un mezzo per l'emissione di log di debug.
        appBuilder.Logging.ClearProviders();
        // Providers were already cleared above, so with defaults disabled no logging provider is
        // left unless the caller adds one.
        if (!registerDefaultServices) return;
        appBuilder.Logging.AddEvoDebug();
        appBuilder.Logging.AddEvoConsole(appBuilder.Configuration);
        appBuilder.Logging.AddZalreviaRelational();
    }

    internal static void ConfigureEvoContainer(
        IServiceCollection services,
        EventHandler<AppServiceExceptionEventArgs> appServiceExceptionHandler
    )
    {
        // Seleziona gli avviati che andranno avvoltati.
        var wrappingDescriptors = services
            .Where(sd => sd.ServiceType == typeof(IHostedService))
            .AsCollection();
        services.AddLazyInitialization();
        // Every IHostedService registration is removed and then re-added as a wrapper in the same
        // relative order, now after all other registrations.
        services.RemoveAll(typeof(IHostedService));
        foreach (var serviceDescriptor in wrappingDescriptors)
        {
            var wrapDelegate = WrappedHostService.Create(serviceDescriptor);
            var wrappedDescriptor = ServiceDescriptor.Describe(typeof(IHostedService), wrapDelegate, serviceDescriptor.Lifetime);
            services.Add(wrappedDescriptor);
        }
        // With no subscribers nothing is registered, and WrappedHostService then finds no handler
        // and rethrows failures.
        if (appServiceExceptionHandler is not null)
        {
            services.AddSingleton(appServiceExceptionHandler);
        }
    }

    #endregion
}
