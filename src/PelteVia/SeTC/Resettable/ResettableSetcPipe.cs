using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using PelteVia.Exceptions;
using PelteVia.Threading;
using PelteVia.SeTC.Options;

namespace PelteVia.SeTC.Resettable
{
    /// <summary>
    /// Rappresenta un SetcPipe "resettabile" utile in caso di componenti che non supportano l'autoriconnessione
    /// (ad es. MQTT o Mailslot).
    /// </summary>
    public class ResettableSetcPipe<TPipe>: ISetcPipeWriter, IAsyncDisposable
        where TPipe : class, ISetcPipe
    {
        /// <summary>
        /// Cleared to null by DisposeAsync; OnCreatePipe then throws ObjectDisposedException, so no
        /// pipe is created after disposal.
        /// </summary>
        private Func<TPipe>? _pipeFactory;

        /// <summary>
        /// Called with the attempt index (starting at 0) and the last failure; returning false
        /// makes GetCurrentAsync stop and throw. The default allows attempts 0, 1 and 2, so three
        /// resets at most.
        /// </summary>
        public SetcPipeResetPolicy ResetPolicy { get; init; }
            = DefaultResetPolicy;

        /// <summary>
        /// Costruisce un'istanza di <see cref="ResettableSetcPipe{TPipe}"/> data una
        /// funzione di creazione del pipe congiuntamente all'azione di configurazione.
        /// </summary>
        /// <param name="pipeFactory"></param>
        /// <param name="configure"></param>
        /// <exception cref="ArgumentNullException"></exception>
        protected ResettableSetcPipe(Func<TPipe> pipeFactory,
                Action<ResettableSetcPipe<TPipe>>? configure)
        {
            _pipeFactory = pipeFactory ?? throw new ArgumentNullException(nameof(pipeFactory));

            // With no configure action, no pipe is created here and the first GetCurrentAsync
            // creates it through the reset loop.
            if (configure == null)
                return; //niente altro da inizializzare

            // Runs before the first pipe is created, so an init-only ResetPolicy set here already
            // applies to that pipe.
            configure(this);

            // A factory failure must not fail construction: _current stays null and the next
            // GetCurrentAsync treats it as a closed pipe.
            try
            {
                _current = OnCreatePipe();
            }
            catch
            {
                _current = null;
                //eccezione inghiottita: verrà tentata al prossimo utilizzo
            }
        }

        /// <summary>
        /// Costruisce un'istanza di <see cref="ResettableSetcPipe{TPipe}"/> creando subito il primo pipe.
        /// </summary>
        /// <param name="asyncDispose">Se true, il pipe sostituito da un reset viene liberato in background senza attenderne la chiusura.</param>
        protected ResettableSetcPipe(Func<TPipe> pipeFactory, bool asyncDispose)
            : this(pipeFactory, DefaultPreinitialize)
        {
            _asyncDispose = asyncDispose;
        }

        private readonly bool _asyncDispose;

        public ValueTask<TPipe> GetCurrentAsync()
            => GetCurrentAsync(null);

        /// <summary>
        /// lastEx is the error that made the caller retry. When it is null, a reason is built here
        /// so that the default policy, which wants a non-null exception, still allows a reset.
        /// </summary>
        private async ValueTask<TPipe> GetCurrentAsync(Exception? lastEx)
        {
            var current = Current;
            
            //Forza l'apertura del pipe
            if (lastEx == null)
                lastEx = current?.CloseReason ?? new SetcPipeClosedException(current);

            // A null pipe counts as closed. The loop exits only once a reset has produced an open
            // pipe, or the policy refuses and the method throws.
            for (int attempt = 0; current?.IsClosed ?? true; ++attempt)
            {
                if (ResetPolicy(attempt, lastEx))
                {
                    try
                    {
                        await ResetAsync(out current).ConfigureAwait(false);
                        // After a successful reset the next check sees no error, so if the new
                        // pipe is already closed the default policy stops instead of looping.
                        lastEx = null;
                        //tentativo riuscito, l'eccezione non riguarda più questo background task
                    }
                    catch (Exception ex)
                    {
                        lastEx = ex;
                    }
                }
                else
                {
                    // Prefers the last reset failure and falls back to the close reason of the
                    // pipe. A generic error is thrown only when neither exists.
                    var ex = lastEx ?? current?.CloseReason;
                    if (ex != null)
                        ex.Rethrow();
                    else
                        throw new InvalidOperationException($"Raggiunto il numero massimo di tentativi di riavvio per {GetType().Name}.");
                }
            }

            return current;
        }

        /// <summary>
        /// A CompareExchange that never swaps works as a volatile read, so other threads see the
        /// latest pipe set by ResetAsync.
        /// </summary>
        public TPipe? Current => Interlocked.CompareExchange(ref _current, null, null);
        private TPipe? _current = null;

        public ValueTask ResetAsync()
            => ResetAsync(out _);

        /// <summary>
        /// The new pipe is created before the swap, so if the factory throws, the current pipe is
        /// kept. The old pipe is disposed only after readers can no longer get it.
        /// </summary>
        private ValueTask ResetAsync(out TPipe newPipe)
        {
            newPipe = OnCreatePipe();

            var oldPipe = Interlocked.Exchange(ref _current, newPipe);
            if (oldPipe == null)
                return default;
            // WhenComplete waits for disposal whatever its outcome, so a failing dispose of the
            // old pipe does not fail the reset.
            var disposing = oldPipe.DisposeAsync().WhenComplete().AsValueTask();
            return _asyncDispose ? default : disposing;
        }

        protected virtual TPipe OnCreatePipe()
        {
            // Read atomically against the Exchange in DisposeAsync, so the factory is never called
            // on a disposed instance.
            var pipeFactory = Interlocked.CompareExchange(ref _pipeFactory, null, null) ?? throw new ObjectDisposedException(GetType().Name);
            return pipeFactory();
        }

        public string Name => Current?.Name ?? String.Empty;

        public ISetcPipeOptions? Options => Current?.Options;

        private static bool DefaultResetPolicy(int attempt, Exception? exception)
            => exception != null && attempt < 3;

        public async Task<SetcPayload> SendAsync(
                ISetcRequest request,
                CancellationToken cancellationToken = default)
        {
            Exception? lastEx = null;
            int resets = 0;
            // Retries only when the send failed because the pipe closed. Any other failure, or a
            // send failure on an open pipe, escapes the filter and reaches the caller. The number
            // of retries is bounded by ResetPolicy, counted across loop passes.
            while (true)
            {
                var current = await GetCurrentAsync(lastEx)
                    .ConfigureAwait(false);

                try
                {
                    return await current.SendAsync(request, cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (Exception ex)  when (current.IsClosed)
                {
                    //se il pipe è chiuso, allora la causa è chiudersi del canale di riferimento
                    lastEx = ex;
                    if (!ResetPolicy(resets++, ex))
                        throw;
                }
            }
        }

        /// <summary>
        /// Same retry rule as the untyped SendAsync: only errors seen while the pipe is closed
        /// cause a reset and a retry.
        /// </summary>
        public async Task<TResponse> SendAsync<TResponse>(ISetcRequest request, CancellationToken cancellationToken = default)
        {
            Exception? lastEx = null;
            int resets = 0;
            while (true)
            {
                var current = await GetCurrentAsync(lastEx)
                    .ConfigureAwait(false);

                try
                {
                    return await current.SendAsync<TResponse>(request, cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (Exception ex) when (current.IsClosed)
                {
                    lastEx = ex;
                    if (!ResetPolicy(resets++, ex))
                        throw;
                }
            }
        }

        /// <summary>
        /// The factory is cleared first, so a GetCurrentAsync running at the same time cannot
        /// create a new pipe after the current one is disposed.
        /// </summary>
        public ValueTask DisposeAsync()
        {
            Interlocked.Exchange(ref _pipeFactory, null);
            return Current?.DisposeAsync() ?? default;
        }

        private static void DefaultPreinitialize(ResettableSetcPipe<TPipe> self)
        {
        }
    }
}
