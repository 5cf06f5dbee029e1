using System;
using System.ComponentModel;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Logging.Console;


using PelteVia.Extensions.DependencyInjection;
using PelteVia.Extensions.Options;
using PelteVia.SeTC.Options;

using PelteVia.SeTC.IPC.Hosting;

namespace PelteVia.SeTC.IPC;

[EditorBrowsable(EditorBrowsableState.Never)]
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers the one process-wide child pipe over stdin/stdout, the hosted service that starts
    /// it, and the interface aliases.
    /// </summary>
    public static IServiceCollection AddSetcSink(this IServiceCollection serviceCollection, Action<IServiceProvider, SeTC.Options.SetcPipeOptions>? configure = null)
    {
        ArgumentNullException.ThrowIfNull(serviceCollection);

        // Abilita emissione logging su stderr
        serviceCollection.Configure<ConsoleLoggerOptions>(consoleLog =>
        {
            // Every log level goes to stderr. Stdout carries pipe packets, and log text written
            // there would mix into them.
            consoleLog.LogToStandardErrorThreshold = LogLevel.Trace;
        });

        // Opzioni lazy per istanza PIPE centrale
        serviceCollection.Configure<SeTC.Options.SetcPipeOptions>((IServiceProvider services, SeTC.Options.SetcPipeOptions options) =>
        {
            // Logging is attached before the user callback runs, so the callback can replace it. A
            // null logger factory is used when no logging is registered.
            options.AddLogging<ChildProcessSetcPipe>(services.GetService<ILoggerFactory>() ?? NullLoggerFactory.Instance);
            configure?.Invoke(services, options);
        });

        // Metodo factory per istanza PIPE centrale
        static Lazy<ChildProcessSetcPipe> PipeLazyFactory(IServiceProvider services)
        {
            // Setup opzioni PIPE
            ChildProcessSetcPipe.InitOptions = services.GetRequiredService<IOptions<SeTC.Options.SetcPipeOptions>>().Value;

            // Restituisci 'lazy' fabbrica per istanza PIPE
            return new(
                () => ChildProcessSetcPipe.Instance
            );
        }
        // The concrete type and both aliases resolve through the same Lazy, so they all share the
        // single static instance.
        static ChildProcessSetcPipe PipeFactory(IServiceProvider services)
        {
            // Risolve 'lazy' fabbrica istanza PIPE
            var pipeLazy = services.GetRequiredService<Lazy<ChildProcessSetcPipe>>();

            // Restituisci istanza PIPE
            return pipeLazy.Value;
        }

        // PipeLazyFactory copies the options into InitOptions. This must happen before Instance is
        // first read, because InitOptions throws once the instance exists.
        serviceCollection
            // Entry point per avvio servizio hosted
            .AddSingleton<Microsoft.Extensions.Hosting.IHostedService, HostedSetcSinkService>()

            // Registra una 'lazy' fabbrica per l'istanza PIPE
            .AddSingleton(PipeLazyFactory)

            // Registra fabbrica del servizio PIPE
            .AddSingleton(PipeFactory)

            // Aliasing per ISetcPipe
            .AddAlias<ISetcPipe, ChildProcessSetcPipe>()

            // Aliasing per ISetcPipeWriter
            .AddAlias<ISetcPipeWriter, ChildProcessSetcPipe>();

        return serviceCollection;
    }

    /// <summary>
    /// A null callback is allowed and simply skips user configuration.
    /// </summary>
    public static IServiceCollection AddSetcSink(this IServiceCollection serviceCollection, Action<SeTC.Options.SetcPipeOptions>? configure)
    {
        return AddSetcSink(serviceCollection, configure is null ? null! : (_, options) => configure.Invoke(options));
    }
}
