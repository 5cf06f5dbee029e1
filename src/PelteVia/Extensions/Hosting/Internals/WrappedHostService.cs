/*
 * Decorator that forwards start and stop to the original hosted service. It routes exceptions from
 * StartAsync, and from the executing task when the inner service is a BackgroundService, to the
 * registered handler. If a handler sets Exception to null, the failure is suppressed; otherwise it
 * is rethrown. Create builds the resolution delegate from the original registration.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

using PelteVia.Extensions.DependencyInjection;
using PelteVia.Threading;

namespace PelteVia.Extensions.Hosting.Internals;

internal class WrappedHostService : BackgroundService
{
    private readonly IServiceProvider         _services;
    private readonly IHostedService           _originalService;

    private WrappedHostService(IServiceProvider services, IHostedService originalService)
    {
        _services = services;
        _originalService = originalService;
    }

    public static Func<IServiceProvider, object> Create(ServiceDescriptor originalDescriptor)
    {
        // Checked in order: instance, factory, then type; with an instance registration every
        // resolution wraps that same object.
        if (originalDescriptor.ImplementationInstance is IHostedService originalService)
            return services => new WrappedHostService(services, originalService);
        else if (originalDescriptor.ImplementationFactory is Func<IServiceProvider, object> originalFactory)
            return services => new WrappedHostService(services, (IHostedService)originalFactory(services));
        else if (originalDescriptor.ImplementationType is Type originalServiceType)
            return services => new WrappedHostService(services, (IHostedService)services.Activate(originalServiceType));
        else
            throw new ArgumentException("Descrittore di servizio non supportato.", nameof(originalDescriptor));
    }

    private async ValueTask<bool> HandleExceptionAsync(Exception? ex)
    {
        // The return value means "rethrow", so a null exception yields false.
        if (ex is null) return false;
        var handler = _services.GetService<EventHandler<AppServiceExceptionEventArgs>>();
        var args = new AppServiceExceptionEventArgs(_services.GetRequiredService<IHost>(), _originalService, ex);
        // The host is passed as sender; with no handler, args.Exception stays set and the method
        // returns true.
        if (handler is not null) await handler.InvokeAsync(args.Host, args, WhenAllExceptionPolicy.CancelAll).ConfigureAwait(false);
        return args.Exception is not null;
    }

    public override async Task StartAsync(CancellationToken cancellationToken)
    {
        // Attende.
        try
        {
            await _originalService.StartAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            var handled = await HandleExceptionAsync(ex).ConfigureAwait(false);
            // A bare throw keeps the original stack; when a handler cleared the exception, it is
            // swallowed and startup continues.
            if (handled) throw;
        }
    }

    /// <summary>
    /// Stop is forwarded as is; its exceptions do not reach the handler.
    /// </summary>
    public override Task StopAsync(CancellationToken cancellationToken)
    {
        return _originalService.StopAsync(cancellationToken);
    }

    private async Task WrapExecutingTask(Task executingTask)
    {
        try
        {
            await executingTask.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            var handled = await HandleExceptionAsync(ex).ConfigureAwait(false);
            if (handled) throw;
        }
    }

    /// <summary>
    /// Null unless the inner service is a BackgroundService; each read builds a new wrapping task,
    /// so handlers can run again on every read of a faulted task.
    /// </summary>
    public override Task? ExecuteTask => (_originalService as BackgroundService)?.ExecuteTask is Task task ? WrapExecutingTask(task) : null;

    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Never reached, because StartAsync is overridden without calling the base method that
        // would invoke ExecuteAsync.
        throw new NotSupportedException();
    }
}
