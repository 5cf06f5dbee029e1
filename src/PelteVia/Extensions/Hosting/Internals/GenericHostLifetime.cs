/*
 * Host lifetime that lets the host start at once and logs status messages when the application
 * starts and stops. Its only shutdown source is ProcessExit: on that event it asks the application
 * to stop. It then blocks the exiting thread until Dispose signals a reset event or the shutdown
 * timeout passes.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace PelteVia.Extensions.Hosting.Internals;

[EditorBrowsable(EditorBrowsableState.Never)]
public class GenericHostLifetime : IHostLifetime, IDisposable
{
    private CancellationTokenRegistration _applicationStartedRegistration;
    private CancellationTokenRegistration _applicationStoppingRegistration;
    /// <summary>
    /// Starts unset; only Dispose sets it, which releases the waits in InitiateShutdown.
    /// </summary>
    private readonly ManualResetEvent _shutdownBlock = new(false);

    public GenericHostLifetime(
        IHostApplicationLifetime                  applicationLifetime,
        IOptions<ConsoleLifetimeOptions>          options,
        IOptions<HostOptions>                     hostOptions,
        IHostEnvironment                          environment,
        ILoggerFactory                            loggerFactory = null
    )
    {
        Options = options?.Value ?? throw new ArgumentNullException(nameof(options));
        HostOptions = hostOptions?.Value ?? throw new ArgumentNullException(nameof(hostOptions));
        Environment = environment ?? throw new ArgumentNullException(nameof(environment));
        ApplicationLifetime = applicationLifetime ?? throw new ArgumentNullException(nameof(applicationLifetime));
        // Without a logger factory, messages go to NullLogger and are dropped.
        Logger = loggerFactory?.CreateLogger("Microsoft.Hosting.Lifetime") ?? NullLogger.Instance;
    }

    private ConsoleLifetimeOptions Options { get; }
    private IHostEnvironment Environment { get; }
    private IHostApplicationLifetime ApplicationLifetime { get; }
    private HostOptions HostOptions { get; }
    private ILogger Logger { get; }

    public Task WaitForStartAsync(CancellationToken cancellationToken)
    {
        // Static lambdas take this as state instead of capturing it; the registrations are kept so
        // Dispose can detach them.
        _applicationStartedRegistration = ApplicationLifetime.ApplicationStarted.Register(
            static state => ((GenericHostLifetime)state)!.OnApplicationStarted(),
            this
        );
        _applicationStoppingRegistration = ApplicationLifetime.ApplicationStopping.Register(
            static state => ((GenericHostLifetime)state)!.OnApplicationStopping(),
            this
        );
        // The token is handed to the hook but the base implementation ignores it; returning a
        // completed task lets startup continue immediately.
        OnRegisterShutdownEvents(cancellationToken);
        return Task.CompletedTask;
    }

    /// <summary>
    /// An override that subscribes to more events needs a matching OnUnregisterShutdownEvents
    /// override, because Dispose calls only that.
    /// </summary>
    protected virtual void OnRegisterShutdownEvents(CancellationToken cancellationToken)
    {
        AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
    }

    protected virtual void OnUnregisterShutdownEvents()
    {
        AppDomain.CurrentDomain.ProcessExit -= OnProcessExit;
    }

    protected virtual void OnApplicationStarted()
    {
        // With SuppressStatusMessages set, neither the start nor the stop messages are logged.
        if (Options.SuppressStatusMessages) return;
        Logger.LogInformation("Application started.");
        Logger.LogInformation("Hosting environment: {envName}", Environment.EnvironmentName);
        Logger.LogInformation("Content root path: {contentRoot}", Environment.ContentRootPath);
    }

    protected virtual void OnApplicationStopping()
    {
        if (Options.SuppressStatusMessages) return;
        Logger.LogInformation("Application is shutting down...");
    }

    /// <summary>
    /// Nothing to do here; subscriptions are released in Dispose.
    /// </summary>
    Task IHostLifetime.StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        // The event is set first so that a ProcessExit thread waiting in InitiateShutdown is
        // released before the handlers are removed.
        _shutdownBlock.Set();
        OnUnregisterShutdownEvents();
        _applicationStartedRegistration.Dispose();
        _applicationStoppingRegistration.Dispose();
    }

    protected void InitiateShutdown()
    {
        ApplicationLifetime.StopApplication();
        // Waits up to ShutdownTimeout; if the host is still not disposed, it logs a hint and waits
        // once more, so with a 5 second timeout the thread can block up to 10 seconds.
        if (!_shutdownBlock.WaitOne(HostOptions.ShutdownTimeout))
        {
            Logger.LogInformation("Waiting for the host to be disposed. Ensure all 'IHost' instances are wrapped in 'using' blocks.");
        }
        _shutdownBlock.WaitOne(HostOptions.ShutdownTimeout);

        // Exit code is set to 0 whether or not either wait succeeded.
        System.Environment.ExitCode = 0;
    }

    /// <summary>
    /// Runs on the thread raising ProcessExit, which stays held while InitiateShutdown waits.
    /// </summary>
    private void OnProcessExit(object sender, EventArgs e)
    {
        InitiateShutdown();
    }
}
