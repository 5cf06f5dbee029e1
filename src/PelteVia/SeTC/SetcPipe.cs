using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PelteVia.Exceptions;
using PelteVia.SeTC;
using PelteVia.SeTC.IO;
using PelteVia.SeTC.Internals;
using PelteVia.SeTC.Internals.BuiltinModels;
using PelteVia.SeTC.Internals.IO;
using PelteVia.SeTC.Options;
using Microsoft.Extensions.Logging;
using Nito.AsyncEx;

namespace PelteVia.SeTC;
public class SetcPipe :
    ISetcPipe,
    ISetcPipeWriter,
    IAsyncDisposable,
    ISetcSerializationContext
{
    readonly CancellationTokenSource _stoppingCts = new();
    readonly ConcurrentDictionary<long, SetcTransaction> _transactions = new();
    Exception _closeReason = null;
    readonly AsyncLock _outputLock = new();
    readonly Lazy<Task> _executingTask;
    long _lastOutTransactId = 1;

    protected internal CancellationToken StopToken => _stoppingCts.Token;

    public Exception CloseReason
    {
        get => Interlocked.CompareExchange(ref _closeReason, null, null);
        protected set => Interlocked.Exchange(ref _closeReason, value);
    }

    /// <summary>
    /// Closed means the stop token was cancelled, which BeginClose does as its first step, so
    /// IsClosed turns true before OnClosing and the PipeClosing event run and well before the
    /// listen task ends.
    /// </summary>
    public bool IsClosed => StopToken.IsCancellationRequested;

    /// <inheritdoc/>
    public Task CloseAsync()
    {
        BeginClose();

        // A pipe whose listen task was never started has nothing to wait for, so closing it
        // finishes at once instead of failing the way WhenClosed does.
        if (!_executingTask.IsValueCreated)
            return Task.CompletedTask;

        return WhenClosed();
    }

    /// <inheritdoc/>
    public Task WhenClosed(CancellationToken cancellationToken = default)
    {
        if (!_executingTask.IsValueCreated)
            return Task.FromException(new NotSupportedException($"{GetType().Name} non dispone di un processo di ascolto."));

        // The cancellation token only stops this wait; it does not cancel the listen task, which
        // keeps running until the pipe closes.
        if (_executingTask.Value is { IsCompleted: false } task)
            return task.WaitAsync(cancellationToken);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Inizia la procedura di chiusura.
    /// </summary>
    protected void BeginClose()
    {
        // Avvio una sola volta
        if (IsClosed)
            return;

        // Segnalo al task di ascolto la richiesta di richiusura in corso. Dato
        // che la sua implementazione predefinita passa alla procedura di
        // aggancio delle notifiche una propria copia di questo token di
        // cancellazione, la richiesta sarà automaticamente propagata anche a
        // tutte le notifiche di task attualmente in esecuzione.
        _stoppingCts.Cancel();

        // The token is cancelled before this block, so even if logging or OnClosing throws, the
        // pipe still counts as closed and the listen loop still stops.
        try
        {
            // Informo l'utente della richiesta di chiusura
            Options.Logger.LogInformation("Richiesta chiusura della pipe");

            // Avvio la procedura di chiusura specifica dell'implementazione
            OnClosing();
        }
        catch (Exception ex)
        {
            // Logga il problema e prosegui per dare l'impressione della presenza
            // di un comportamento prevedibile
            Options.Logger.LogError(ex, "Errore durante la chiusura della pipe");
        }
    }

    /// <summary>
    /// Inizializza la procedura di chiusura.
    /// </summary>
    /// <remarks>
    /// In questa fase la classe base segnala l'evento <see cref="PipeClosing"/>.
    /// </remarks>
    protected virtual void OnClosing()
    {
        // With no recorded close reason, subscribers get a SetcPipeClosedException for this pipe,
        // so the event's Reason is never null.
        PipeClosing?.Invoke(this, new SetcPipeCloseEventArgs(
            CloseReason ?? new SetcPipeClosedException(this)));
    }

    /// <summary>
    /// Finalizza la procedura di chiusura.
    /// </summary>
    /// <remarks>
    /// In questa fase la classe base segnala l'evento <see cref="PipeClosed"/>.
    /// </remarks>
    protected virtual void OnClosed()
    {
        // Runs only from the finally block of InternalListenAsync, after pending transactions are
        // cleared, so a pipe without a listen task never raises PipeClosed.
        PipeClosed?.Invoke(this, new SetcPipeCloseEventArgs(
            CloseReason ?? new SetcPipeClosedException(this)));
    }

    public event EventHandler<SetcPipeCloseEventArgs> PipeClosing;
    public event EventHandler<SetcPipeCloseEventArgs> PipeClosed;


    public ISetcPipeOptions Options { get; }

    /// <summary>
    /// Imposta le opzioni per la pipe.
    /// </summary>
    /// <param name="pipeOptions">
    /// Riferimento alle opzioni di elaborazione da utilizzare dall'attività.
    /// </param>
    protected SetcPipe(ISetcPipeOptions pipeOptions)
    {
        // Clono le opzioni per interrompere il collegamento con i riferimenti
        // esterni
        this.Options = pipeOptions switch
        {
            null => throw new ArgumentNullException(nameof(pipeOptions)),
            SetcPipeOptions opts => opts with { },
            ICloneable cln => cln.Clone() as ISetcPipeOptions ?? throw new InvalidCastException(
                $"Il metodo `.Clone` ha restituito un'istanza non valida."),
            _ => pipeOptions,
        };

        // Lazy<Task> per evitare esecuzioni multiple
        _executingTask = new Lazy<Task>(
            InternalListenAsync,
            LazyThreadSafetyMode.ExecutionAndPublication);
    }

    /// <summary>
    /// Imposta le opzioni per la pipe e, come operazione facoltativa,
    /// inizializza input e output permettendo l'immediato avvio del task di
    /// ascolto dedicato.
    /// </summary>
    /// <param name="pipeOptions">
    /// Riferimento alle opzioni di elaborazione da utilizzare dall'attività.
    /// </param>
    /// <param name="input">
    /// Funzione di accesso al flusso dati in arrivo.
    /// </param>
    /// <param name="output">
    /// Funzione di accesso al flusso dati da spedire.
    /// </param>
    /// <param name="hasListenTask">
    /// Facoltativo. Specifica se è richiesta un'esecuzione dedicata.
    /// Nel caso venisse indicato un valore <b>true</b>, il task sarà avviato
    /// immediatamente.
    /// </param>
    SetcPipe(
        ISetcPipeOptions pipeOptions,
        SetcInput? input,
        SetcOutput? output,
        bool hasListenTask)
        : this(pipeOptions)
    {
        // Running after the options constructor means _executingTask already exists here, so
        // Initialize can check it and, when asked, start listening at once.
        this.Initialize(input, output, hasListenTask);
    }

    /// <summary>
    /// Inizializza questa classe come proprietaria dei parametri forniti ed
    /// imposta opzioni pronte all'uso.
    /// </summary>
    /// <param name="pipeOptions">
    /// Riferimento alle opzioni di elaborazione da utilizzare dall'attività.
    /// </param>
    /// <param name="input">
    /// Funzione di accesso al flusso dati in arrivo.
    /// </param>
    /// <param name="output">
    /// Funzione di accesso al flusso dati da spedire.
    /// </param>
    public SetcPipe(
        ISetcPipeOptions pipeOptions,
        SetcInput input,
        SetcOutput output)
        : this(pipeOptions, input, output, true) { }

    /// <summary>
    /// Inizializza questa classe come proprietaria dei parametri forniti.
    /// </summary>
    /// <param name="input">
    /// Funzione di accesso al flusso dati in arrivo.
    /// </param>
    /// <param name="output">
    /// Funzione di accesso al flusso dati da spedire.
    /// </param>
    /// <param name="configure">
    /// Facoltativo. Azione di preparazione delle opzioni di selezione del canale.
    /// </param>
    public SetcPipe(
        SetcInput input,
        SetcOutput output,
        Action<ISetcPipeOptions> configure)
        : this(new SetcPipeOptions(configure), input, output) { }

    /// <summary>
    /// Falls back to the runtime type name when the options give no name.
    /// </summary>
    public virtual string Name => Options.Name ?? GetType().Name;

    /// <summary>
    /// Inizializza l'input e l'output per proseguire nell'esecuzione.
    /// </summary>
    /// <param name="input">
    /// Funzione di accesso al flusso dati in arrivo.
    /// </param>
    /// <param name="output">
    /// Funzione di accesso al flusso dati da spedire.
    /// </param>
    /// <param name="hasListenTask">
    /// Facoltativo. Specifica se è richiesta un'esecuzione dedicata.
    /// Nel caso venisse indicato un valore <b>true</b> il task sarà avviato al
    /// termine delle procedure di inizializzazione.
    /// </param>
    /// <exception cref="InvalidOperationException">
    /// Il metodo è stato chiamato in un momento in cui la pipe è già attiva.
    /// </exception>
    protected void Initialize(
        SetcInput? input,
        SetcOutput? output,
        bool hasListenTask = true)
    {
        // Input e Output dall'altra parte del task di ascolto non possono
        // essere modificati senza sincronizzazione; il task di ascolto è
        // ancora in esecuzione perciò il metodo viene bloccato
        if (_executingTask.IsValueCreated)
        {
            // Segnalo l'errore
            throw new InvalidOperationException(
                $"{nameof(Initialize)} può essere chiamato solo fintanto " +
                $"che la pipe non dispone di un task di ascolto.");
        }

        // Assigned before the listen task can start, because the read loop and the write path use
        // Input and Output without further locking.
        Input = input;
        Output = output;

        // Touching Value starts InternalListenAsync; the Lazy with ExecutionAndPublication makes
        // sure it starts only once.
        if (hasListenTask)
            _ = _executingTask.Value;
    }

    /// <summary>
    /// Libera le risorse non gestite del dispositivo.
    /// </summary>
    /// <returns>Attività di esecuzione asincrona.</returns>
    protected virtual async ValueTask DisposeAsyncCore()
    {
        // Avviso della necessità di chiusura
        await CloseAsync().ConfigureAwait(false);

        // Libero i riferimenti
        if (Input.HasValue)
            await Input.Value.DisposeAsync().ConfigureAwait(false);

        // Leggo quando l'output non è più in uso e lo libero
        if (Output.HasValue)
        {
            // Taking the output lock first means any write already serializing to Output finishes
            // before the stream is disposed under it.
            using var _ = await AcquireOutputLock(CancellationToken.None)
                .ConfigureAwait(false);

            await Output.Value.DisposeAsync().ConfigureAwait(false);
        }

    }

    /// <summary>
    /// Libera le risorse non gestite del dispositivo.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Suppressing finalization comes after the async cleanup, so if that cleanup throws the
        // object stays registered for finalization.
        await DisposeAsyncCore().ConfigureAwait(false);
        GC.SuppressFinalize(this);
    }

    protected SetcInput? Input { get; private set; }
    protected SetcOutput? Output { get; private set; }

    /// <summary>
    /// Premette di spedire un pacchetto SeTC al dispositivo remoto.
    /// </summary>
    /// <param name="packet">
    /// Contenitore del pacchetto in spedizione.
    /// </param>
    /// <param name="cancellationToken">
    /// Facoltativo. Token per la cancellazione dell'attività.
    /// </param>
    /// <returns>
    /// Attività di esecuzione asincrona
    /// </returns>
    protected virtual async Task OnWritePacketAsync(
        SetcPacketBase packet,
        CancellationToken cancellationToken)
    {
        // Without a stream, a subclass has to override this method to provide its own transport.
        if (!Output.HasValue)
        {
            throw new NotImplementedException(
                $"La classe {GetType()} deve implementare {nameof(OnWritePacketAsync)} " +
                $"o impostare {nameof(Output)} nel costruttore.");
        }

        // Requests from callers and responses from handler tasks can be written at the same time;
        // the lock keeps whole packets from interleaving on the stream.
        using var _ = await AcquireOutputLock(cancellationToken)
            .ConfigureAwait(false);

        await Options.Serializer.SerializeAsync(
            packet, this, Output.Value, cancellationToken)
                .ConfigureAwait(false);
    }

    /// <summary>
    /// Premette di attendere un pacchetto SeTC dal dispositivo remoto.
    /// </summary>
    /// <param name="cancellationToken">
    /// Facoltativo. Token per la cancellazione dell'attività.
    /// </param>
    /// <returns>
    /// Pacchetto in arrivo o <i>null</i> nel caso il canale fosse già stato
    /// chiuso prima dell'operazione di lettura; l'esecuzione avviene in
    /// maniera asincrona.
    /// </returns>
    protected virtual Task<SetcPacketBase> OnReadPacketAsync(
        CancellationToken cancellationToken)
    {
        // Without a stream, a subclass has to override this method to provide its own transport.
        if (!Input.HasValue)
        {
            throw new NotImplementedException(
                $"La classe {GetType()} deve implementare {nameof(OnReadPacketAsync)} " +
                $"o impostare {nameof(Input)} nel costruttore.");
        }

        // A null result means the channel is at its end, and OnListenAsync treats it as the signal
        // to stop reading.
        return Options.Serializer.DeserializeAsync(
            this, Input.Value, cancellationToken);
    }

    protected Task<IDisposable> AcquireOutputLock(
        CancellationToken cancellationToken = default)
    {
        return _outputLock.LockAsync(cancellationToken);
    }

    /// <summary>
    /// The serializer calls this when decoding a payload, so it can pick the CLR type from the
    /// local transaction and convention.
    /// </summary>
    Type ISetcSerializationContext.ResolveType(
        long? localTransaction, string convention)
    {
        return OnPayloadTypeResolution(localTransaction, convention);
    }

    protected virtual Type OnPayloadTypeResolution(
        long? localTransaction, string convention)
    {
        // A response that matches a local transaction is typed first by the original request's
        // payload type, then by the expected response type, and only after that by the global
        // mappings.
        if (localTransaction.HasValue)
        {
            // Ho una transazione con cui risolvere il tipo
            if (_transactions.TryGetValue(
                localTransaction.Value,
                out var transaction))
            {
                // Utilizzo il tipo di richiesta originale
                if (transaction.OriginalRequest.ReqPayload.Convention == convention
                    && transaction.OriginalRequest.ReqPayload.Type is { } reqType)
                {
                    return reqType;
                }

                // Utilizzo il tipo della risposta attesa
                if (transaction.OriginalRequest.ExpectedResponseConvention == convention
                    && transaction.OriginalRequest.ExpectedResponseType is { } rspType)
                {
                    return rspType;
                }
            }
        }

        // Non ho trovato la convenzione richiesta
        if (Options.Mappings.TryGetValue(convention, out var mapping))
        {
            // The registered request type is used even when localTransaction is set, so a response
            // whose convention matches a mapping is read as that mapping's request type.
            return mapping.ReqType;
        }

        // Non ho trovato la convenzione richiesta e non dispongo di una
        // transazione da cui desumerla; provo a richiedere il tipo di default
        if (localTransaction is null
            && Options.Mappings.TryGetValue("*", out var defMapping))
        {
            return defMapping.ReqType;
        }

        // Nessun match
        return null;
    }

    /// <summary>
    /// Imposta ed attiva l'ascolto sulla pipe gestendo l'eccezione nell'ipotesi
    /// di terminazione anomala.
    /// </summary>
    /// <returns>
    /// Attività di esecuzione asincrona; l'esecuzione avviene in maniera
    /// asincrona.
    /// </returns>
    private async Task InternalListenAsync()
    {
        // Qualunque cosa mai accada ripulisci tutto e segnala che il canale è
        // stato chiuso
        try
        {
            // Avvio
            Options.Logger.LogInformation("Avvio dell'attività di ascolto...");
            // The stop token goes to the listener so that BeginClose, which cancels it, also stops
            // the read loop and every handler started from it.
            await OnListenAsync(StopToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Rilevata un'eccezione
            CloseReason = ex;
            // Recording the exception before BeginClose in the finally block lets the closing and
            // closed events report it as their reason.
            Options.Logger.LogError(ex, "Eccezione non gestita nell'attività di ascolto");
        }
        finally
        {
            // The order matters: close first so no new sends register, then drop pending
            // transactions, then raise PipeClosed.
            Options.Logger.LogInformation("Attività di ascolto terminata");

            // Arresto tutto
            BeginClose();

            // Pulisci le transazioni
            _transactions.Clear();

            // Segnala che il canale è stato chiuso
            OnClosed();
        }
    }

    /// <summary>
    /// Attività da svolgere durante l'ascolto ordinario dei comandi remoti in
    /// entrata.
    /// </summary>
    /// <param name="stoppingToken">
    /// Token per la cancellazione dell'attività.
    /// </param>
    /// <returns>
    /// Attività di esecuzione asincrona; l'esecuzione avviene in maniera
    /// asincrona.
    /// </returns>
    /// <remarks>
    /// Il metodo garantisce l'integrità della collection <c>tasks</c>,
    /// removendo i task prima di terminare, ma segnalando le eventuali
    /// eccezioni del task.
    /// </remarks>
    protected virtual async Task OnListenAsync(CancellationToken stoppingToken)
    {
        // Holds the handler tasks still running, so shutdown can wait for them; every access is
        // guarded by lock(tasks) because the continuations remove entries from other threads.
        List<Task> tasks = new();

        try
        {
            // Qualunque cosa mai accada ripulisci tutto e segnala che il canale
            // è stato chiuso
            try
            {
                // Each packet is handed to a task that is not awaited here, so a slow handler
                // never holds up the reading of the next packet, including the response to a
                // request it sent itself.
                while (!stoppingToken.IsCancellationRequested)
                {
                    // Leggi il prossimo pacchetto
                    if (await OnReadPacketAsync(stoppingToken).ConfigureAwait(false)
                        is not { } packet)
                    {
                        // End of stream stops the loop normally and leaves CloseReason unchanged.
                        break;
                    }

                    // Elaborazione di una richiesta in entrata
                    lock (tasks)
                    {
                        // Aggiungo l'attività alla collezione notificandone
                        // al contempo la rimozione al termine della procedura
                        // per mantenere pulita la collection
                        Task continuation = null;
                        continuation = InternalNotifyAsync(packet, stoppingToken)
                            .ContinueWith((t) =>
                            {
                                // A task removes itself when done whether it failed or not, and
                                // the continuation swallows its errors, so the WhenAll below never
                                // throws because of a handler.
                                lock (tasks) tasks.Remove(continuation);
                            }, TaskScheduler.Current);
                        tasks.Add(continuation);
                    }
                } //FINE: Ciclo ascolto canale
            }
            catch (Exception ex)
            {
                // CloseReason is set before rethrowing, so the BeginClose in finally and the
                // closing events see the real cause.
                CloseReason = ex;
                throw;
            }
        }
        finally
        {
            // Non voglio più comunicare
            BeginClose();

            // Notifica il completamento delle operazioni in sospeso
            Task[] completionTasks;

            lock (tasks)
            {
                // Take a snapshot inside the lock, because continuations that finish during
                // WhenAll change the list.
                completionTasks = tasks.ToArray();
            }

            // Waits for handlers still running so their responses can finish, or fail on the
            // cancelled token, before the pipe reports itself closed.
            await Task.WhenAll(completionTasks).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Attiva l'elaborazione di un pacchetto in arrivo previa notifica alle
    /// componenti registrate.
    /// </summary>
    /// <param name="packet">
    /// Struttura del pacchetto in arrivo da elaborare.
    /// </param>
    /// <param name="cancellationToken">
    /// Facoltativo. Token per la cancellazione dell'attività corrente.
    /// </param>
    /// <returns>
    /// Attività di esecuzione asincrona; l'esecuzione avviene in maniera
    /// asincrona.
    /// </returns>
    protected async Task NotifyAsync(
        SetcPacketBase packet,
        CancellationToken cancellationToken = default)
    {
        using CancellationTokenSource cts = CancellationTokenSource
            .CreateLinkedTokenSource(StopToken, cancellationToken);

        // The linked source lets the handler be stopped either by the caller or by closing the
        // pipe, and it is disposed once the notification ends.
        await InternalNotifyAsync(packet, cts.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// Attiva l'elaborazione di un pacchetto in arrivo previa notifica alle
    /// componenti registrate.
    /// </summary>
    /// <param name="packet">
    /// Struttura del pacchetto in arrivo da elaborare.
    /// </param>
    /// <param name="cancellationToken">
    /// Token per la cancellazione dell'attività corrente.
    /// </param>
    /// <returns>
    /// Attività di esecuzione asincrona; l'esecuzione avviene in maniera
    /// asincrona.
    /// </returns>
    private async Task InternalNotifyAsync(
        SetcPacketBase packet,
        CancellationToken cancellationToken)
    {
        // Non-request packets are treated as responses to our own transactions, and their handling
        // is synchronous.
        if (packet is null)
            throw new ArgumentNullException(nameof(packet));

        if (packet is SetcReqPacket reqPacket)
        {
            await HandleRequestPacketAsync(reqPacket, cancellationToken)
                .ConfigureAwait(false);
        }
        else
        {
            HandleResponsePacket(packet);
        }
    }

    private async Task HandleRequestPacketAsync(
        SetcReqPacket reqPacket,
        CancellationToken cancellationToken)
    {
        PelteVia.SeTC.Internals.SetcRemoteError? respFailure;

        string convention = reqPacket.Payload.Convention;
        // The request is logged before validation, so even unsupported requests show up in the
        // inbound log.
        Options.InboundLogger.LogDebug(reqPacket.ToString());

        SetcPacketBase rspPacket;

        try
        {
            // Validaz. input
            if (reqPacket.Payload.IsUnresolved
                || (!Options.Mappings.TryGetValue(convention, out var mapping))
                && (!Options.Mappings.TryGetValue("*", out mapping)))
            {
                // This is caught below and turned into a failure response, so the remote side gets
                // an answer and the pipe stays open.
                throw new SetcUnsupportedRequestException(
                    this, convention);
            }

            var ctx = new SetcMappingContext(
                this, reqPacket.Transaction, reqPacket.Payload, cancellationToken);

            await mapping.Handler(ctx).ConfigureAwait(false);

            // A handler that sets no error gives an OK response, even if RspPayload was never set.
            respFailure = ctx.RspError;
            rspPacket = respFailure is null ?
                new SetcRspOkPacket(reqPacket.Transaction, ctx.RspPayload) :
                new SetcRspFailPacket(reqPacket.Transaction, respFailure);

        }
        catch (OperationCanceledException)
        {
            // Cancellation from the pipe closing or from the caller is reported to the remote side
            // as an abort, not as a failure.
            rspPacket = new SetcRspAbortPacket(reqPacket.Transaction);
        }
        catch (Exception ex)
        {
            // When PrivateExceptions is on, the exception is logged here under a reference and only
            // a stock message goes to the remote side.
            respFailure = SetcRemoteError.Serialize(
                Options.PrivateExceptions ? Options.Logger : null,
                LogLevel.Warning,
                ex, null);

            rspPacket = new SetcRspFailPacket(reqPacket.Transaction, respFailure);
        }



        try
        {
            // Uses the same token as the handler, so once the pipe is stopping the reply may be
            // cancelled and never sent.
            await OnWritePacketAsync(rspPacket, cancellationToken)
                .ConfigureAwait(false);

            Options.InboundLogger.Log(
                rspPacket is SetcRspOkPacket ? LogLevel.Information : LogLevel.Warning,
                rspPacket.ToString());
        }
        catch (OperationCanceledException ex)
        {
            Options.InboundLogger.LogCritical(ex,
                $"Annullamento invio risposta ({rspPacket}) ad una " +
                $"richiesta in arrivo ({reqPacket}).");

            // A cancellation caused by closing is reported as a pipe-closed exception; the listen
            // loop's continuation absorbs it either way.
            if (this.StopToken.IsCancellationRequested)
            {
                throw new SetcPipeClosedException(this);
            }
            else
            {
                throw;
            }
        }
        catch (Exception ex)
        {
            Options.InboundLogger.LogCritical(ex,
                $"Errore invio risposta ({rspPacket}) ad una " +
                $"richiesta in arrivo ({reqPacket}).");

            throw;
        }
    }

    /// <summary>
    /// TryRemove makes a transaction complete at most once; a second or unknown response id is a
    /// protocol violation and is not ignored.
    /// </summary>
    private void HandleResponsePacket(SetcPacketBase rspPacket)
    {
        // Individuo la transazione corrispondente al pacchetto in entrata
        if (!this._transactions.TryRemove(
            rspPacket.Transaction, out var transaction))
        {
            // This throws inside a handler task, so it faults only that task and does not close
            // the pipe.
            throw new SetcProtocolViolationException(
                $"Impossibile effettuare il commit della transazione " +
                $"#{rspPacket.Transaction}.");
        }

        switch (rspPacket)
        {
            case SetcRspOkPacket rspOk:
                Options.OutboundLogger.LogInformation(rspPacket.ToString());

                transaction.MarkAsComplete(rspOk.Payload);
                break;

            case SetcRspFailPacket rspFail:
                Options.OutboundLogger.LogWarning(rspPacket.ToString());

                // A fail packet without an error payload passes null to MarkAsFailed.
                transaction.MarkAsFailed(rspFail.Payload?.Value);
                break;

            case SetcRspAbortPacket:
                Options.OutboundLogger.LogWarning(rspPacket.ToString());

                transaction.MarkAsCanceled();
                break;

            default:
                string msg = $"Pacchetto {nameof(SeTC)} non supportato da " +
                    $"questa implementazione ({rspPacket}).";

                Options.InboundLogger.LogError(msg);
                // The transaction has already been removed from the dictionary, so it is cancelled
                // here to release its waiter before the exception is thrown.
                transaction.MarkAsCanceled();
                throw new SetcProtocolViolationException(msg);
        }
    }


    /// <summary>
    /// Spedisce la richiesta indicata e restituisce il pacchetto di risposta.
    /// </summary>
    /// <param name="request">
    /// Riferimento al comando remoto da eseguire.
    /// </param>
    /// <param name="cancellationToken">
    /// Facoltativo. Token per la terminazione dell'attività.
    /// </param>
    /// <returns>
    /// Attività di esecuzione asincrona con valore di risposta; l'esecuzione
    /// avviene in maniera asincrona.
    /// </returns>
    /// <exception cref="ObjectDisposedException"/>
    /// <exception cref="OperationCanceledException"/>
    public async Task<SetcPayload> SendAsync(
        ISetcRequest request,
        CancellationToken cancellationToken = default)
    {
        // The transaction is disposed only once the awaited reply has arrived or failed.
        using var transaction = await InternalSendAsync(request, cancellationToken)
            .ConfigureAwait(false);

        // Attendo il completamento dell'operazione asincrona
        return await transaction.AsTask().ConfigureAwait(false);
    }

    public async Task<TResponse> SendAsync<TResponse>(
        ISetcRequest request,
        CancellationToken cancellationToken = default)
    {
        var payload = await SendAsync(request, cancellationToken).ConfigureAwait(false);

        // A payload that is null or cannot be read as TResponse raises
        // SetcUnsupportedResponseException and never returns default.
        if (payload?.As<TResponse>() is { } typed)
        {
            return typed.Value;
        }

        throw new SetcUnsupportedResponseException(request, payload);
    }

    private async Task<SetcTransaction> InternalSendAsync(
        ISetcRequest request,
        CancellationToken cancellationToken)
    {
        if (request is null)
            throw new ArgumentNullException(nameof(request));

        try
        {
            // Refuses new requests once closing has begun; the resulting
            // OperationCanceledException becomes a pipe-closed exception below.
            this.StopToken.ThrowIfCancellationRequested();

            // Compilo il pacchetto
            long trn = Interlocked.Increment(ref _lastOutTransactId);

            var transact = new SetcTransaction(this, request, cancellationToken);

            // Memorizzo la transazione
            _transactions[trn] = transact;

            // Spedisco il comando di output
            var packet = new SetcReqPacket(trn, request.ReqPayload);

            Options.OutboundLogger.LogDebug(packet.ToString());

            try
            {
                // The write uses the transaction's own token rather than the caller's.
                await OnWritePacketAsync(packet, transact.CancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Options.OutboundLogger.LogError(ex,
                    $"Errore invio pacchetto in uscita ({packet})");

                throw;
            }

            return transact;
        }
        catch (OperationCanceledException)
        {
            // Aggancio alla notifica di chiusura della pipe
            if (this.StopToken.IsCancellationRequested)
            {
                // Tells a shutdown apart from the caller's own cancellation: the first becomes a
                // pipe-closed exception, the second is rethrown unchanged.
                throw new SetcPipeClosedException(this, request);
            }
            else
            {
                throw;
            }
        }
    }
}


public class SetcPipeCloseEventArgs : EventArgs
{
    public SetcPipeCloseEventArgs(Exception reason)
    {
        Reason = reason;
    }

    public Exception Reason { get; }
}


/// <summary>
/// Implementa alcuni metodi di utilità per l'interfaccia
/// <see cref="ISetcPipeWriter">ISetcPipeWriter</see>.
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public static class SetcPipeWriterExtensions
{

    public static Task<SetcPayload> SendAsync(
        this ISetcPipeWriter pipe,
        object requestValue,
        CancellationToken cancellationToken = default,
        string? convention = null)
    {
        // Intercetto valori null. Questi ultimi non necessitano di
        // un'istanza typed e poiché hanno il tipo permesso da qualunque
        // convenzione possono beneficiare del solo dato raw stesso
        var reqPayload = requestValue switch
        {
            null => SetcPayload.Unresolved(convention),
            _ => new SetcPayload(requestValue, requestValue.GetType(), convention),
        };

        var request = new SetcRequest(reqPayload);
        return (pipe ?? throw new ArgumentNullException(nameof(pipe)))
            .SendAsync(request, cancellationToken);
    }

    public static Task<TResponse> SendAsync<TResponse>(
        this ISetcPipeWriter pipe,
        object requestValue,
        CancellationToken cancellationToken = default,
        string? convention = null,
        string? rspConvention = null)
    {
        // Intercetto valori null. Questi ultimi non necessitano di
        // un'istanza typed e poiché hanno il tipo permesso da qualunque
        // convenzione possono beneficiare del solo dato raw stesso
        var reqPayload = requestValue switch
        {
            null => SetcPayload.Unresolved(convention),
            _ => new SetcPayload(requestValue, requestValue.GetType(), convention),
        };

        // Per ora non è necessario fornire tutte le informazioni sulla
        // convenzione del valore di output...
        var request = new SetcRequest(reqPayload)
        {
            ExpectedResponseType = typeof(TResponse),
            ExpectedResponseConvention = rspConvention ?? SetcConvention<TResponse>.Default,
        };

        // ...e le ricava automaticamente
        return (pipe ?? throw new ArgumentNullException(nameof(pipe)))
            .SendAsync<TResponse>(request, cancellationToken);
    }

    public static async Task SendAndExpectAsync<TRspContainer>(
        this ISetcPipeWriter pipe,
        object requestValue,
        CancellationToken cancellationToken = default,
        string? convention = null,
        string? rspContainerConvention = null)
        where TRspContainer : ISetcResponse
    {
        var response = await pipe.SendAsync<TRspContainer>(
                requestValue, cancellationToken,
                convention, rspContainerConvention)
            .ConfigureAwait(false);

        // Verifico la risposta
        response.EnsureSuccess();
    }

    public static async Task<TResponse> SendAndExpectAsync<
        TResponse,
        TRspContainer>(
        this ISetcPipeWriter pipe,
        object requestValue,
        CancellationToken cancellationToken = default,
        string? convention = null,
        string? rspContainerConvention = null)
        where TRspContainer : ISetcResponse<TResponse>
    {
        var response = await pipe.SendAsync<TRspContainer>(
                requestValue, cancellationToken,
                convention, rspContainerConvention)
            .ConfigureAwait(false);

        // Verifico la risposta
        return response.EnsureResult();
    }

    /// <summary>
    /// Premette di richiedere l'elenco delle convenzioni riconosciute dalla
    /// pipe locale all'altro capo del canale.
    /// </summary>
    /// <param name="pipe">
    /// Riferimento alla pipe locale.
    /// </param>
    /// <param name="cancellationToken">
    /// Token per la cancellazione dell'attività corrente.
    /// </param>
    /// <returns>
    /// Attività di esecuzione asincrona; l'esecuzione avviene in maniera
    /// asincrona.
    /// </returns>
    public static async Task<IEnumerable<string>> GetRemoteConventionsAsync(
        this ISetcPipeWriter pipe, CancellationToken cancellationToken = default)
    {
        // The cast to object chooses the extension overload that wraps the value in a payload.
        var rsp = await pipe.SendAsync<SetcRemoteConventionsRsp>(
                (object)new SetcRemoteConventionsReq(), cancellationToken)
            .ConfigureAwait(false);

        return rsp.Conventions;
    }
}

public class SetcRequest : ISetcRequest
{
    string? _expectedRspConvention;

    public SetcRequest(SetcPayload reqPayload)
    {
        ReqPayload = reqPayload;
    }

    /// <summary>
    /// Dati utili della richiesta di elaborazione.
    /// </summary>
    public SetcPayload ReqPayload { get; }

    /// <summary>
    /// Tipo con cui interpretare i dati in ingresso alla risposta in arrivo.
    /// </summary>
    public Type ExpectedResponseType { get; init; }

    /// <summary>
    /// Convenzione da utilizzare per la serializzazione delle informazioni
    /// della risposta.
    /// </summary>
    public string? ExpectedResponseConvention
    {
        // With no explicit convention, it is worked out each time from ExpectedResponseType.
        get => _expectedRspConvention ?? SetcConvention.Get(ExpectedResponseType);
        init => _expectedRspConvention = value;
    }

    public static implicit operator SetcRequest(SetcPayload payload)
        => new SetcRequest(payload);
}

public class SetcRequest<TRequest> : SetcRequest, ISetcRequest<TRequest>
{
    public SetcRequest(SetcPayload<TRequest> reqPayload)
        : base(reqPayload) { }

    /// <summary>
    /// Dati utili della richiesta di elaborazione.
    /// </summary>
    public new SetcPayload<TRequest> ReqPayload => (SetcPayload<TRequest>)base.ReqPayload;

    public static implicit operator SetcRequest<TRequest>(SetcPayload<TRequest> payload)
        => new SetcRequest<TRequest>(payload);

    public static implicit operator SetcRequest<TRequest>(TRequest value)
        => new SetcRequest<TRequest>((SetcPayload<TRequest>)value);
}

public class SetcRequest<TRequest, TResponse> : SetcRequest<TRequest>
{
    public SetcRequest(
        SetcPayload<TRequest> reqPayload,
        string rspConvention = null)
        : base(reqPayload)
    {
        ExpectedResponseType = typeof(TResponse);
        // Passing null here leaves the convention to be worked out from TResponse when it is read.
        ExpectedResponseConvention = rspConvention;
    }

    /// <summary>
    /// Premette di convertire un'istanza <see cref="SetcPayload{TValue}"/>
    /// in un'istanza concreta di <a href="#">SetcRequest{TRequest,TResponse}</a>.
    /// Il tipo <typeparamref name="TRequest"/> sarà trattato nella forma
    /// <see cref="SetcPayload{TValue}">SetcPayload<typeparamref name="TRequest"/></see>,
    /// mentre <typeparamref name="TResponse"/> sarà adottato per impostare il
    /// tipo di risposta prevista nell'apposita nuova proprietà.
    /// </summary>
    /// <param name="payload">
    /// Riferimento al payload della richiesta.
    /// </param>
    public static implicit operator SetcRequest<TRequest, TResponse>(
        SetcPayload<TRequest> payload)
        => new SetcRequest<TRequest, TResponse>(payload);

    /// <summary>
    /// Premette di convertire un'istanza di tipo
    /// <typeparamref name="TRequest"/> in un'istanza concreta di
    /// <a href="#">SetcRequest{TRequest,TResponse}</a>. Il tipo
    /// <typeparamref name="TRequest"/> sarà trattato nella forma
    /// <see cref="SetcPayload{TValue}">SetcPayload<typeparamref name="TRequest"/></see>,
    /// mentre <typeparamref name="TResponse"/> sarà adottato per impostare il
    /// tipo di risposta prevista nell'apposita nuova proprietà.
    /// </summary>
    /// <param name="value">
    /// Riferimento al valore adottato per la richiesta.
    /// </param>
    public static implicit operator SetcRequest<TRequest, TResponse>(
        TRequest value)
        => new SetcRequest<TRequest, TResponse>(
            new SetcPayload<TRequest>(value));
}

public abstract class SetcResponse<TStatus> : ISetcResponse
    where TStatus : struct
{
    public abstract Exception? Validate();

    public TStatus Status { get; init; }
}

public abstract class SetcResponse<TStatus, TResult> :
    SetcResponse<TStatus>,
    ISetcResponse<TResult>
    where TStatus : struct
{
    public TResult? Result { get; init; }

    public virtual Exception? Validate(out TResult result)
    {
        result = Result;
        // The result is handed out even when validation fails, so callers have to check the
        // returned exception first.
        return Validate();
    }
}

/// <summary>
/// Metodi di estensione per <see cref="ISetcResponse"/>.
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public static class SetcResponseExtensions
{
    /// <summary>
    /// Verifica l'esito della risposta.
    /// </summary>
    /// <returns>
    /// Il valore <b>true</b> se la richiesta ha prodotto un esito positivo,
    /// altrimenti <b>false</b>.
    /// </returns>
    public static bool IsSuccessful(this ISetcResponse response)
    {
        if (response is null)
            throw new ArgumentNullException(nameof(response));

        return response.Validate() is null;
    }

    /// <summary>
    /// Verifica l'esito della risposta.
    /// </summary>
    /// <exception cref="Exception">
    /// Indica un esito negativo per la richiesta.
    /// </exception>
    public static void EnsureSuccess(this ISetcResponse response)
    {
        if (response is null)
            throw new ArgumentNullException(nameof(response));

        if (response.Validate() is { } ex)
            ex.Rethrow();
    }

    /// <summary>
    /// Verifica l'esito e restituisce il valore della risposta.
    /// </summary>
    /// <returns>
    /// Il valore di tipo <typeparamref name="T"/> della risposta ricevuta.
    /// </returns>
    /// <exception cref="Exception">
    /// Indica un esito negativo per la richiesta.
    /// </exception>
    public static T? EnsureResult<T>(this ISetcResponse<T> response)
    {
        if (response is null)
            throw new ArgumentNullException(nameof(response));

        if (response.Validate(out T? result) is { } ex)
            ex.Rethrow();

        // Can be null or default for a successful response that has no result.
        return result;
    }
}
