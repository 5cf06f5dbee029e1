/*
 * Configures and runs the host process: registers four service objects as singletons, exposes each
 * through an IPC sink, adds the core, commerce and SDI service sets plus an IPC boot stage, then
 * builds the host and runs it until shutdown.
 */
using PelteVia.Extensions.Hosting;
using PelteVia.SeTC.IPC;
using PelteVia.SeTC.Options;
using ALVERO.Bootstrap;
using EvoWorkhorse.Abstractions.Bootstrap;
using ALVERO.Bootstrap.Internals;
using ALVERO.Data.Backup;
using ALVERO.Data.Backup.Internals;
using ALVERO.CalvoVo.Hosting;
using ALVERO.CalvoVo.Internals;
using ALVERO.Evo2SdI.PEC.Hosting;
using ALVERO.Evo2SdI.PEC.Internals;
using ALVERO.Hosting;
using ALVERO.IPC;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

internal class Program {
    private static void Main(string[] args) {
        var appBuilder = new AppBuilder(args);

        appBuilder.Services.AddSingleton<AlveroBootServiceMapper>();
        appBuilder.Services.AddSingleton<AlveroBackupService>();
        appBuilder.Services.AddSingleton<AlveroCommerceService>();
        appBuilder.Services.AddSingleton<AlveroSdiService>();

        // The callback is given the service provider, so each mapped handler is the singleton
        // registered above, not a separate object.
        appBuilder.AddSetcSink((services, ipc) =>
        {
            ipc.PrivateExceptions = true;

            ipc.MapAlveroBootService(services.GetRequiredService<AlveroBootServiceMapper>());
            ipc.MapAlveroBackupService(services.GetRequiredService<AlveroBackupService>());
            ipc.MapAlveroCommerceService(services.GetRequiredService<AlveroCommerceService>());
            ipc.MapAlveroSdiService(services.GetRequiredService<AlveroSdiService>());
        });

        appBuilder.Services.AddAlveroCore();
        
        appBuilder.Services.AddCalvoVo(commerce =>
        {
            commerce.AddWooCommerce();
        });

        appBuilder.Services.AddEvo2Sdi();

        appBuilder.Services.AddSingleton<IAlveroBootStage, AlveroIpcBootStage>();
        
        using var app = appBuilder.Build();

        // Resolved only for its side effect: the container constructs the pipe before Run starts,
        // and the returned instance is discarded.
        app.Services.GetRequiredService<ChildProcessSetcPipe>();

        app.Run();
    }
}
