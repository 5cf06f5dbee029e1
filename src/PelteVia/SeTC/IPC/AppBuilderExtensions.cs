/*
 * Registers the SeTC sink on an app builder by delegating service registration to the
 * service-collection extension. It then hooks the builder's AppServiceException event so that a
 * failing service closes the child-process pipe with that exception as the reason. The second
 * overload adapts an options-only callback to the provider-aware form.
 */
using System;
using System.ComponentModel;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using PelteVia.Extensions.Hosting;

namespace PelteVia.SeTC.IPC;

[EditorBrowsable(EditorBrowsableState.Never)]
public static class AppBuilderExtensions
{
    public static TAppBuilder AddSetcSink<TAppBuilder>(this TAppBuilder appBuilder, Action<IServiceProvider, SeTC.Options.SetcPipeOptions>? configure = null)
        where TAppBuilder : IAppBuilder
    {
        appBuilder.Services.AddSetcSink(configure);

        // Sottoscrivi all'evento 'AppServiceException'
        appBuilder.AppServiceException += (sender, e) =>
        {
            // Ottimizzazione: forza avvio servizio
            var pipeLazy = e.Host.Services.GetRequiredService<Lazy<ChildProcessSetcPipe>>();

            // A notification without an exception leaves the pipe open.
            if (e.Exception is not null)
            {
                // The handler is synchronous, so the close task is handed to the event arguments
                // instead of being awaited here.
                e.RegisterAwaitable(
                    ChildProcessSetcPipe.CloseAsync(e.Exception)
                );
            }
        };

        return appBuilder;
    }

    public static TAppBuilder AddSetcSink<TAppBuilder>(this TAppBuilder appBuilder, Action<SeTC.Options.SetcPipeOptions>? configure = null)
        where TAppBuilder : IAppBuilder
    {
        // The callback is wrapped to ignore the service provider, and a null callback stays null.
        return AddSetcSink(appBuilder, configure is null ? null! : (_, options) => configure.Invoke(options));
    }
}
