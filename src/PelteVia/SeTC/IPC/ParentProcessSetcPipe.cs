using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;


using PelteVia.SeTC.IPC.Exceptions;
using PelteVia.SeTC.IPC.Options;
using PelteVia.Threading;
using PelteVia.SeTC.Internals.IO;
using PelteVia.SeTC.IO;
using System.Runtime.CompilerServices;
using System.Threading;

using Microsoft.Extensions.Logging;

namespace PelteVia.SeTC.IPC;

/// <summary>
/// Parent-side pipe: reads the child's stdout and writes the child's stdin.
/// </summary>
public class ParentProcessSetcPipe
    : SetcPipe
{
    private Process? _childProcess;
    private TimeSpan _killTimeout;


    public ParentProcessSetcPipe([NotNull] IParentProcessSetcPipeOptions options)
        : base(options)
    {
        _killTimeout = options.ProcessKillTimeout;
        // A factory that returns null fails construction with ArgumentException.
        _childProcess = options.OpenProcess() ?? throw new ArgumentException("Sotto-processo SeTC non disponibile.", nameof(options));

        // Crea oggetti I/O locali
        var inputReader = new SetcInput(ChildProcess.StandardOutput.BaseStream, ChildProcess.StandardOutput.CurrentEncoding);
        var outputWriter = new SetcOutput(ChildProcess.StandardInput.BaseStream, ChildProcess.StandardInput.Encoding);

        // Inizializza Pipe
        Initialize(inputReader, outputWriter);
    }

    public override string Name => Options.Name ?? $"ipc://{Path.GetFileName(ChildProcess.ProcessName)}({ChildProcess.Id})";
    /// <summary>
    /// Throws ObjectDisposedException once DisposeChildProcess has cleared the field.
    /// </summary>
    public Process ChildProcess => Interlocked.CompareExchange(ref _childProcess, default, default) ?? throw new ObjectDisposedException(nameof(ParentProcessSetcPipe));


    /// <summary>
    /// Every read and write first checks that the child is still running.
    /// </summary>
    protected override Task<SetcPacketBase> OnReadPacketAsync(CancellationToken cancellationToken)
    {
        EnsureRunningRemote();
        return base.OnReadPacketAsync(cancellationToken);
    }
    protected override Task OnWritePacketAsync(SetcPacketBase packet, CancellationToken cancellationToken)
    {
        EnsureRunningRemote();
        return base.OnWritePacketAsync(packet, cancellationToken);
    }

    protected override void OnClosing()
    {
        // Chiudi e termina sotto-processo
        CloseChildProcess();

        // Chiamata predefinita
        base.OnClosing();
    }
    /// <inheritdoc />
    protected override async ValueTask DisposeAsyncCore()
    {
        // The base pipe is disposed first; only then is the child closed and released.
        await base.DisposeAsyncCore().ConfigureAwait(false);

        // Distruggi istanza 'Resettable' sotto-processo
        DisposeChildProcess();
    }


    /// <summary>
    /// Chiude il processo figlio e ne attende la terminazione per il tempo specificato da <see cref="IParentProcessSetcPipeOptions.ProcessKillTimeout"/>, altrimenti forza la terminazione
    /// </summary>
    /// <returns>The watchdog that waits for the child, or <see langword="null"/> when there is none.</returns>
    private Task? CloseChildProcess(Process? process = default)
    {
        // Usa il processo specificato
        process ??= Interlocked.CompareExchange(ref _childProcess, default, default);


        // No process, or a process that has already exited, leaves nothing to close.
        if (process?.HasExited is true or null)
            return null;

        // Only the first call sends the empty line and starts the watchdog: a later one (Dispose
        // after Close) finds the child's stdin already closed with the pipe's output.
        if (Interlocked.Exchange(ref _closeSent, 1) == 1)
            return _watchdog;

        // A negative timeout, such as Timeout.InfiniteTimeSpan, skips the watchdog, so the child
        // is never killed.
        if (_killTimeout >= TimeSpan.Zero)
        {

            // Attendi terminazione sotto-processo con timeout importato da opzioni
            _watchdog = Task.Run(async () =>
            {
                // WaitAsync throws TimeoutException when the child outlives the timeout.
                try
                {
                    await process.WaitForExitAsync().WaitAsync(_killTimeout).ConfigureAwait(false);
                }
                catch (TimeoutException)
                {
                    // Notifica
                    Options.Logger.LogWarning($"Terminazione forzata del processo #{process.Id} per superamento del timeout.");

                    // Uccide il processo
                    process.Kill();
                }
            });
        }

        // The empty line is written under the output lock, so it cannot interleave with a packet
        // being written.
        using var @lock = AcquireOutputLock().Result;

        // Invia chiusura su processo figlio
        process.StandardInput.WriteLine();
        return _watchdog;
    }

    private int _closeSent;
    private Task? _watchdog;

    /// <summary>
    /// Dealloca l'istanza del processo figlio utilizzata da questa pipe e ne forza la terminazione
    /// </summary>
    private void DisposeChildProcess()
    {
        // Assicura accesso esclusivo al processo figlio e lo sottrae dalla pipe
        var process = Interlocked.Exchange(ref _childProcess, null);

        // Chiudi SetcPipe e subprocesso (con kill timeout)
        var watchdog = CloseChildProcess(process);

        // Libera processo figlio, once the watchdog has seen it exit or killed it
        if (watchdog is null)
            process?.Dispose();
        else
            _ = watchdog.ContinueWith(_ => process!.Dispose(), TaskScheduler.Default);
    }

    /// <summary>
    /// If the child has exited, the pipe starts closing locally and throws SetcPipeClosedException
    /// to the caller.
    /// </summary>
    private void EnsureRunningRemote()
    {
        // Verifica se processo sussiste
        if (!ChildProcess.HasExited)
            return;


        // Avvia chiusura locale
        BeginClose();

        // Notifica
        throw new SetcPipeClosedException(this);
    }
    /// <summary>
    /// Stores the child's reported failure as this pipe's close reason.
    /// </summary>
    internal void NotifyChildTermination(ChildTerminationException reason)
    {
        // Richiedi deallocamento per rinnovo processo figlio 
        CloseReason = reason;
    }
}
