using System;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using PelteVia.Extensions.DependencyInjection;
using PelteVia.Extensions.Logging;
using PelteVia.Threading;

namespace PelteVia.Extensions.Hosting;

/// <summary>
/// Rappresenta una classe di base per l'implementazione di servizi in background o applicazioni a esecuzione prolungata ospitate.
/// Le classi derivate devono post-comporre un'implementazione di <see cref="ExecuteAsync(CancellationToken)"/> che definisce la logica di esecuzione principale del servizio.
/// </summary>
/// <remarks>
/// Questa classe fornisce un pattern di esecuzione del servizio ospitato strutturato e thread-safe.
/// Strutturato per controllare l'esecuzione delle attività in background in <see cref="ExecuteAsync(CancellationToken)"/> scaricando il controllo al metodo chiamante.
/// </remarks>
public abstract class HostedService : IHostedService, IDisposable
{
    #region Attributi privati

    /// <summary>
    /// Lazy ensures ExecuteAsyncCore runs once and receives the token of _cts as metadata.
    /// </summary>
    private readonly Lazy<Task, CancellationToken> _lazyTask;
    private readonly IHostApplicationLifetime _hostLifetime;
    private int _stopReason;

    #endregion

    #region Attributi protetti

    /// <summary>
    /// Contiene l'istanza dell'host il cui ambiente di esecuzione viene ereditato dal servizio stesso.
    /// </summary>
    protected IHost Host { get; }
    /// <summary>
    /// Contiene l'istanza dell'ILogger associata al tipo specifico del servizio, permettendo l'adeguata diversificazione del logging in base al contesto di esecuzione.
    /// </summary>
    protected ILogger Log { get; }

    #endregion

    public HostedService(IHost host)
    {
        Host = host ?? throw new ArgumentNullException(nameof(host));
        _hostLifetime = Host.Services.GetRequiredService<IHostApplicationLifetime>();
        // _cts is a field initializer, so it is already set when this constructor line runs.
        _lazyTask = new(ExecuteAsyncCore, _cts.Token, LazyThreadSafetyMode.ExecutionAndPublication);
        Log = Host.Services.CreateLogger(this.GetType());
    }

    private readonly CancellationTokenSource _cts = new();

    /// <summary>
    /// A compare-exchange of None with None acts as an atomic read that never changes the value.
    /// </summary>
    protected HostedServiceShutdownReason StopReason => (HostedServiceShutdownReason)Interlocked.CompareExchange(ref _stopReason, (int)HostedServiceShutdownReason.None, (int)HostedServiceShutdownReason.None);

    /// <summary>
    /// Only the first reason wins: later calls return false and leave the stored value unchanged.
    /// </summary>
    private bool TrySetStopReason(HostedServiceShutdownReason reason) =>
        Interlocked.CompareExchange(ref _stopReason, (int)reason, (int)HostedServiceShutdownReason.None) == (int)HostedServiceShutdownReason.None;

    protected bool StopHostOnCompletion { get; init; } = true;

    #region Metodi protetti

    /// <summary>
    /// Metodo principale eseguito dall'esecuzione dell'evento <see cref="OnHostStartAsync(CancellationToken)"/> in modo diretto dopo aver reportato il task relativo allo stato corrente dell'esecuzione.
    /// </summary>
    protected abstract Task ExecuteAsync(CancellationToken cancellationToken);

    // NB: Dal momento che ExecuteAsync gira in un contesto a parte rispetto all'icsrizione dei comandi di POWER,
    //     è impossibilitato a cancellare l'esecuzione dell'host e quindi, ogni volta che morira, comunque l'app resterà in vita.
    //     Per questo, è stato implementato StopHostOnCompletion, per cancellare l'host quando ExecuteAsync termina.
    private async Task ExecuteAsyncCore()
    {
        Action stopApp;
        try
        {
            Log.LogDebug("Attività asincrona avviata");
            // Cancellation is ignored, so a cancelled ExecuteAsync counts as normal completion and
            // still stops the app when StopHostOnCompletion is true.
            await ExecuteAsync(_lazyTask.Metadata).IgnoreCancellationAsync().ConfigureAwait(false);
            if (!StopHostOnCompletion)
            {
                Log.LogDebug("Attività asincrona completata");
                return;
            }
            stopApp = () => Log.LogInformation("Attività asincrona terminata, inizio arresto applicazione.");
        }
        catch (Exception ex)
        {
            stopApp = () => Log.LogCritical(ex, "Eccezione sollevata dall'attività asincrona, inizio arresto applicazione.");
        }
        // If the host is already stopping or the service is disposed, it neither logs nor requests
        // another stop.
        if (!TrySetStopReason(HostedServiceShutdownReason.ServiceTerminated)) return;
        stopApp();
        _hostLifetime.StopApplication();
    }

    #endregion

    #region Metodi virtuali

    protected virtual Task OnHostStartAsync(CancellationToken cancellationToken)
    {
        // Token already cancelled at start: the task is still created, but it sees a cancelled
        // token.
        if (cancellationToken.IsCancellationRequested)
        {
            _cts.Cancel();
        }
        // The task is returned wrapped, so start completes without waiting for ExecuteAsync.
        return Task.FromResult(_lazyTask.Value);
    }

    protected virtual Task OnHostStopAsync(CancellationToken gracefulToken)
    {
        _cts.Cancel();
        // Waits for the work or for the graceful timeout, whichever comes first. A timeout does
        // not cancel the work task.
        return Task.WhenAny(_lazyTask.Value, Task.Delay(Timeout.Infinite, gracefulToken));
    }

    #endregion

    #region Metodi pubblici (IHostedService IDisposable)

    Task IHostedService.StartAsync(CancellationToken cancellationToken) => OnHostStartAsync(cancellationToken);
    Task IHostedService.StopAsync(CancellationToken cancellationToken)
    {
        TrySetStopReason(HostedServiceShutdownReason.HostStopping);
        // If start never ran, the lazy value is not forced, so ExecuteAsync never starts during
        // stop.
        return _lazyTask.IsValueCreated
            ? OnHostStopAsync(cancellationToken)
            : Task.CompletedTask;
    }

    protected virtual void Dispose(bool disposing)
    {
        // Cancel only if no other stop reason was recorded first.
        if (disposing && TrySetStopReason(HostedServiceShutdownReason.Disposing))
        {
            _cts.Cancel();
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
    #endregion
}
