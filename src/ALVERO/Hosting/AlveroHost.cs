/*
 * Wraps a generic host and gives access to the bootstrapper, the EVO session and the boot
 * identifiers through one object. Start and stop pass through to the wrapped host. Stopping first
 * cancels a token source that this host owns, and Dispose disposes that source.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ALVERO.Bootstrap;
using PelteVia;
using PelteVia.Threading;
using EvoWorkhorse.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace ALVERO.Hosting;

internal class AlveroHost : IAlveroHost
{
    private readonly IHost _baseHost;
    private readonly CachedCancellationTokenSource _cts = new()
    {
        CancelOnDispose = true
    };


    public AlveroHost(IHost baseHost, IAlveroBootstrapper? bootstrapper = null)
    {
        _baseHost = baseHost;

        // An explicit bootstrapper takes precedence; otherwise the container's AlveroBootstrapper
        // singleton is resolved.
        Bootstrapper = bootstrapper ?? baseHost.Services.GetRequiredService<AlveroBootstrapper>();
        EvoSession = baseHost.Services.GetRequiredService<IEvoSession>();
    }

    public IAlveroBootstrapper Bootstrapper { get; }

    public IEvoSession EvoSession { get; }

    public IServiceProvider Services => _baseHost.Services;

    public string BuildVersion => AlveroBootEnvConstants.BuildVer;

    /// <summary>
    /// The three GUIDs are read from the bootstrapper on each access, not cached here.
    /// </summary>
    public Guid DatabaseGuid => Bootstrapper.DatabaseGuid;

    public Guid MachineGuid => Bootstrapper.MachineGuid;

    public Guid DirectoryGuid => Bootstrapper.DirectoryGuid;

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        await _baseHost.StartAsync(cancellationToken)
                       .ConfigureAwait(false);
    }

    public Task StopAsync(CancellationToken cancellationToken = default)
    {
        // Cancelling before stopping lets work tied to this host's token end while the base host
        // shuts down.
        _cts.Cancel();

        return _baseHost.StopAsync(cancellationToken);
    }

    private async Task<Empty> OnBootAsync()
    {
        await Bootstrapper.BootAsync(_cts.Token)
                          .ConfigureAwait(false);

        return default;
    }

    public void Dispose()
    {
        _cts.Dispose();
    }
}
