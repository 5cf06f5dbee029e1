/*
 * A process-wide singleton pipe that speaks SeTC over this process's own standard input and
 * output, for use when the process runs as a child. Callers set the static InitOptions before
 * first access; the Lazy instance reads them once and from then on they can no longer be read or
 * replaced. Instance close events are relayed to static events, and process exit starts a close.
 * CloseAsync records a ChildTerminationException as the close reason, sends it to the other side
 * and then closes. Once that reason is set, payload type resolution rethrows it.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using System.Threading;


using PelteVia.Exceptions;
using PelteVia.SeTC.IO;
using PelteVia.SeTC.IPC.Exceptions;
using PelteVia.SeTC.Internals.IO;
using PelteVia.SeTC.Options;
using PelteVia.Threading;

using Microsoft.Extensions.Logging;

namespace PelteVia.SeTC.IPC;

public sealed class ChildProcessSetcPipe : SetcPipe
{
    #region PRIVATE CONSTRUCTORS

    /// <summary>
    /// If a PipeOpening handler throws, the failure is logged and disposal is started without
    /// waiting, so the constructor still returns an instance.
    /// </summary>
    private ChildProcessSetcPipe(ISetcPipeOptions options)
        : base(options, ConsoleInput, ConsoleOutput)
    {
        // Sottoscrivi eventi in APERTURA e CHIUSURA PIPE
        base.PipeClosing += (sender, e) => PipeClosing?.Invoke(sender, e);
        base.PipeClosed += (sender, e) => PipeClosed?.Invoke(sender, e);

        try
        {
            PipeOpening?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            // Notifica criticità e pianifica arresto
            Options.Logger.LogCritical(ex, $"Errore durante l'inizializzazione della {nameof(ChildProcessSetcPipe)}. Arresto in corso.");
            _ = DisposeAsync();
        }
    }

    #endregion
    #region INHERITED MEMBERS

    public override string Name => Options.Name ?? "stdin://";
    #endregion
    #region STATIC MEMBERS

    /// <summary>
    /// Compare-exchanging null with null never changes the field and acts as an atomic read. The
    /// options are returned only while the singleton has not been created; after that the result is
    /// null.
    /// </summary>
    public static SetcPipeOptions? TryGetInitOptions()
    {
        // Le opzioni sono accessibili solo prima dell'inizializzazione
        if (!__instance.TryGetValue(out _))
            return Interlocked.CompareExchange(ref __initOptions, null!, null!);

        return null;
    }

    public static SetcPipeOptions InitOptions
    {
        get => TryGetInitOptions() ?? throw EOptionsNoLongerAccessible();
        set
        {
            // Once the instance exists, assigning options would have no effect, so it throws
            // instead.
            if (__instance.TryGetValue(out _))
                throw EOptionsNoLongerAccessible();

            Interlocked.Exchange(ref __initOptions, value);
        }
    }

    public static ChildProcessSetcPipe Instance => __instance.Value;

    public static ChildProcessSetcPipe? TryGetInstance()
    {
        if (!__instance.TryGetValue(out var instance))
            return null;

        return instance;
    }

    /// <summary>
    /// Any exception is wrapped unless it already is a ChildTerminationException. Reading Instance
    /// creates the singleton if no one has touched it yet.
    /// </summary>
    public static Task CloseAsync(Exception reason, CancellationToken cancellationToken = default)
    {
        // Determina se chiusura è candidabile alla riconnessione
        var reasonExCast = reason as ChildTerminationException ?? new ChildTerminationException(reason);

        // Annulla chiusura eseguita da evento 'Closed'
        var instance = Instance;
        // The reason is set under the same lock object that OpenStandardInput uses.
        lock (__instance!)
            instance.CloseReason = reasonExCast;


        // Esegui chiusura async
        return instance.CloseAsyncCore(reasonExCast, cancellationToken);
    }
    #endregion
    #region PRIVATE STATIC MEMBERS

    #region Console

    /// <summary>
    /// Each read builds a new reader over a freshly opened stream; the constructor reads it once
    /// for the base call.
    /// </summary>
    private static SetcInput ConsoleInput => new(OpenStandardInput(), Console.InputEncoding);
    private static SetcOutput ConsoleOutput => new(Console.OpenStandardOutput(), Console.OutputEncoding);

    private static Stream OpenStandardInput()
    {
        lock (__instance)
            return Console.OpenStandardInput();
    }
    #endregion
    #region Construction and initialization
    /// <summary>
    /// The pipe is built by PipeFactory on the first read of Value.
    /// </summary>
    static readonly Lazy<ChildProcessSetcPipe> __instance = new(PipeFactory);

    /// <summary>
    /// The field starts with default options, so the InitOptions getter works even when no options
    /// were ever assigned.
    /// </summary>
    static SetcPipeOptions __initOptions = new();


    static ChildProcessSetcPipe PipeFactory()
    {
        // Here __instance still has no value, so the InitOptions getter succeeds and returns the
        // pending options.
        var instance = new ChildProcessSetcPipe(InitOptions);

        // Auto-arresta in chiusura
        AppDomain.CurrentDomain.ProcessExit += (_, _) => instance.BeginClose();

        // Restituisci istanza
        return instance;
    }

    private static InvalidOperationException EOptionsNoLongerAccessible()
    {
        return new InvalidOperationException($"Impossibile accedere alle opzioni poiché la {nameof(ChildProcessSetcPipe)} è già stata inizializzata.");
    }
    #endregion
    #endregion

    #region STATIC EVENTS

    public static event EventHandler? PipeOpening;
    public static event EventHandler<SetcPipeCloseEventArgs>? PipeClosing, PipeClosed;
    #endregion

    #region ASYNC METHODS

    #region Protected overridable methods

    protected override Task<SetcPacketBase> OnReadPacketAsync(CancellationToken cancellationToken)
    {
        // WaitAsync lets cancellation end the wait even if the underlying read does not observe
        // the token.
        return base.OnReadPacketAsync(cancellationToken).WaitAsync(cancellationToken);
    }

    /// <summary>
    /// ExceptionDispatchInfo rethrows the stored reason and keeps its original stack trace.
    /// </summary>
    protected override Type OnPayloadTypeResolution(long? localTransaction, string? convention)
    {
        // Determina se la motivazione di chiusura era per terminazione processo figlio
        if(CloseReason is ChildTerminationException terminationException)
        {
            // Rilancia eccezione
            ExceptionDispatchInfo.Throw(terminationException);
        }

        return base.OnPayloadTypeResolution(localTransaction, convention);
    }
    #endregion

    #region Private methods

    /// <summary>
    /// The reason is sent as a packet before the close, so the other side learns why the pipe
    /// ended. The send's outcome goes through IgnoreUnsuccessfulAsync before the base close runs.
    /// </summary>
    private async Task CloseAsyncCore(ChildTerminationException reason, CancellationToken cancellationToken = default)
    {
        // Scrivi grilletto con motivazione
        await this.SendAsync(reason, cancellationToken).IgnoreUnsuccessfulAsync().ConfigureAwait(false);

        // Chiudi
        await base.CloseAsync().ConfigureAwait(false);
    }
    #endregion
    #endregion
}
