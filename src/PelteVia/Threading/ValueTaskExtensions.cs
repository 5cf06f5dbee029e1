using System;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;

namespace PelteVia.Threading {
    /// <summary>
    /// Estensioni per ValueTask<T>, evitano la casting era il costo di allocazione
    /// su memoria dinamica (heap) usando direttamente il tipo ValueTask<T> senza
    /// l'utilizzo obbligatorio del suo corrispettivo Task<T>.
    /// Utilizzo raccomandato in presenza di un alto tasso di concorrenti istanze
    /// nel medesimo intervallo di tempo, zone Remote Procedure, e API in genere.
    /// </summary>
    public static class ValueTaskExtensions {
        /// <summary>
        /// The outcome is captured into a fresh ValueTask, so the source, which may be backed by a
        /// single-use source, is awaited only once.
        /// </summary>
        public static async ValueTask<ValueTask> WhenComplete(this ValueTask valueTask) {
            try {
                // Awaiting here observes the exception. This is what lets it be moved into the
                // returned ValueTask instead of being thrown to the caller.
                await valueTask.ConfigureAwait(false);
                return ValueTaskCompletionSource.CompletedValueTask;
            } catch(Exception ex) {
                // Every exception, including OperationCanceledException, is caught, so this method
                // itself completes successfully once the source ends.
                return ValueTaskCompletionSource.FromException(ex);
            }
        }

        public static async ValueTask<ValueTask<T>> WhenComplete<T>(this ValueTask<T> valueTask) {
            try {
                // The result is read exactly once. Later consumers read it from the replacement
                // ValueTask.
                T result = await valueTask.ConfigureAwait(false);
                return ValueTaskCompletionSource.FromResult(result);
            } catch(Exception ex) {
                // The caught exception is stored in the replacement, so awaiting it later rethrows
                // that failure.
                return ValueTaskCompletionSource.FromException<T>(ex);
            }
        }

        /// <summary>
        /// This discards the result, which keeps completion and exceptions but yields a non-generic
        /// ValueTask.
        /// </summary>
        public static async ValueTask AsValueTask<T>(this ValueTask<T> valueTask)
            => _ = await valueTask.ConfigureAwait(false);

        /// <summary>
        /// This maps the flags onto TaskStatus. Any pending ValueTask reports Running, because
        /// ValueTask exposes no finer pending states.
        /// </summary>
        public static TaskStatus GetStatus(this ValueTask valueTask) {
            if (!valueTask.IsCompleted) return TaskStatus.Running;
            if (valueTask.IsCompletedSuccessfully) return TaskStatus.RanToCompletion;
            if (valueTask.IsCanceled) return TaskStatus.Canceled;
            if (valueTask.IsFaulted) return TaskStatus.Faulted;
            // This is reached only when the ValueTask is completed but reports none of success,
            // cancellation or fault.
            return TaskStatus.Created;
        }

        public static TaskStatus GetStatus<T>(this ValueTask<T> valueTask) {
            if (!valueTask.IsCompleted) return TaskStatus.Running;
            if (valueTask.IsCompletedSuccessfully) return TaskStatus.RanToCompletion;
            if (valueTask.IsCanceled) return TaskStatus.Canceled;
            if (valueTask.IsFaulted) return TaskStatus.Faulted;
            return TaskStatus.Created;
        }

        /// <summary>
        /// Prosegue l'esecuzione del seguente task filtrando eventuali errori di cancellazione.
        /// </summary>
        /// <param name="valueTask">
        /// Task di cui voler ignorare i fallimenti solo se dovuti da cancellazione.
        /// </param>
        public static ValueTask IgnoreCancellationAsync(this ValueTask valueTask) => valueTask
            .IgnoreConditionallyCore(CancelledCondition);

        /// <summary>
        /// Prosegue l'esecuzione del seguente task forzando il restituimento di un valore predefinito in
        /// caso il task scatenante fosse fallito a causa di cancellazione.
        /// </summary>
        /// <typeparam name="TResult">
        /// Il tipo del risultato restituito dal task scatenante.
        /// </typeparam>
        /// <param name="valueTask">
        /// Il task scatenante con risultato di cui vogliamo ignorare i fallimenti dovuti da cancellazione.
        /// </param>
        /// <param name="defaultOnCanceled">
        /// Valore da restituire in caso si fosse verificato un errore di cancellazione.
        /// </param>
        public static ValueTask<TResult>
            IgnoreCancellationAsync<TResult>(this ValueTask<TResult> valueTask, TResult defaultOnCanceled)
            => valueTask.IgnoreConditionallyCore(CancelledCondition, defaultOnCanceled);

        /// <summary>
        /// Prosegue l'esecuzione del seguente task restituendo un valore predefinito in
        /// caso il task scatenante fosse fallito a causa di cancellazione.
        /// </summary>
        /// <typeparam name="TResult">
        /// Il tipo del risultato restituito dal task scatenante.
        /// </typeparam>
        /// <param name="valueTask">
        /// Il task scatenante con risultato di cui vogliamo ignorare i fallimenti dovuti da cancellazione.
        /// </param>
        public static ValueTask<TResult> IgnoreCancellationAsync<TResult>(this ValueTask<TResult> valueTask)
            => valueTask.IgnoreConditionallyCore(CancelledCondition<TResult>);

        /// <summary>
        /// Verifica se il task è fallito a causa di cancellazione.
        /// </summary>
        /// <param name="valueTask">Task di cui verificare se falliti a causa di cancellazione.</param>
        static bool CancelledCondition(ValueTask valueTask) => valueTask.IsCanceled;

        /// <summary>
        /// This is true only for cancellation. Faults are not matched and are rethrown by the core.
        /// </summary>
        static bool CancelledCondition<TResult>(ValueTask<TResult> valueTask) => valueTask.IsCanceled;

        /// <summary>
        /// Ignora il risultato del task in base ad una condizione espressa con un predicato.<br/>
        /// Ignorare il risultato significa che il successo (o il fallimento) del task non già di competenza
        /// del seguente task, ma solo la sua conclusione è rilevante.
        /// </summary>
        /// <param name="valueTask">
        /// Task per cui interessa il contesto di conclusione (valore non interessa).
        /// </param>
        /// <param name="predicate">Predicato su cui definire quale risultati ignorare.</param>
        public static ValueTask IgnoreConditionallyAsync(this ValueTask valueTask,
            Predicate<ValueTask> predicate
        ) => valueTask.IgnoreConditionallyCore(predicate);

        /// <summary>
        /// Ignora il risultato del task in base ad una condizione espressa con un predicato.<br/>
        /// Ignorare il risultato significa che il successo (o il fallimento) del task non già di competenza
        /// del seguente task, ma solo la sua conclusione è rilevante.
        /// </summary>
        /// <param name="valueTask">
        /// Task per cui interessa il contesto di conclusione (valore non interessa).
        /// </param>
        /// <param name="predicate">Predicato su cui definire quale risultati ignorare.</param>
        /// <param name="fallbackValue">Valore alternativo se dovesse verificarsi la condizione.</param>
        public static ValueTask<T> IgnoreConditionallyAsync<T>(this ValueTask<T> valueTask,
            Predicate<ValueTask<T>> predicate,
            T fallbackValue
        ) => valueTask.IgnoreConditionallyCore(predicate, fallbackValue);

        /// <summary>
        /// Ignora il risultato del task in base ad una condizione espressa con un predicato.<br/>
        /// Ignorare il risultato significa che il successo (o il fallimento) del task non già di competenza
        /// del seguente task, ma solo la sua conclusione è rilevante.
        /// </summary>
        /// <param name="task">
        /// Task per cui interessa il contesto di conclusione (valore non interessa).
        /// </param>
        /// <param name="predicate">Predicato su cui definire quale risultati ignorare.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static ValueTask<T> IgnoreConditionallyAsync<T>(this ValueTask<T> task,
            Predicate<ValueTask<T>> predicate
        ) => task.IgnoreConditionallyCore(predicate);

        /// <summary>
        /// This is the non-generic core. A matched outcome completes normally, and any other fault
        /// or cancellation is rethrown by awaiting.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static async ValueTask IgnoreConditionallyCore(this ValueTask valueTask,
            Predicate<ValueTask> predicate
        ) {
            // A ValueTask that already matches returns without being awaited.
            if (predicate(valueTask)) return;

            if (valueTask.IsCompleted) {
                // A completed ValueTask that is not matched is awaited once, so its exception, if
                // any, is rethrown.
                await valueTask.ConfigureAwait(false);
                return;
            }

            // The pending source is replaced by its captured copy. The predicate and the final
            // await then work on the copy, and the source is never awaited a second time.
            valueTask = await WhenComplete(valueTask).ConfigureAwait(false);
            // The copy reports the same Canceled or Faulted flags as the source, so the predicate
            // sees the real outcome.
            if (predicate(valueTask)) return;

            // For an unmatched outcome, awaiting the copy rethrows the stored exception or
            // finishes normally.
            await valueTask.ConfigureAwait(false);
            return;
        }

        /// <summary>
        /// This is the generic core. A match yields fallbackValue. Otherwise the result is
        /// produced, or the exception is rethrown.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static async ValueTask<T> IgnoreConditionallyCore<T>(this ValueTask<T> valueTask,
            Predicate<ValueTask<T>> predicate,
            T fallbackValue
        ) {
            if (predicate(valueTask)) return fallbackValue;
            // An unmatched completed ValueTask is awaited directly. No copy is needed because it
            // is consumed only here.
            if (valueTask.IsCompleted) return await valueTask.ConfigureAwait(false);

            // The same single-consumption rule applies here: after this line, only the captured
            // copy is read.
            valueTask = await WhenComplete(valueTask).ConfigureAwait(false);
            if (predicate(valueTask)) return fallbackValue;

            T result = await valueTask.ConfigureAwait(false);
            return result;
        }

        /// <summary>
        /// The overload without a fallback passes default(T) through the public overload, which
        /// forwards to the core above.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static ValueTask<T> IgnoreConditionallyCore<T>(this ValueTask<T> valueTask,
            Predicate<ValueTask<T>> predicate
        ) => IgnoreConditionallyAsync(valueTask, predicate, default);

        /// <summary>
        /// Prosegue l'esecuzione del seguente task filtrando eventuali errori di natura non passati da causa
        /// di cancellazione.
        /// </summary>
        /// <param name="valueTask">
        /// Task di cui voler ignorare i fallimenti solo se non dovuti da cancellazione.
        /// </param>
        public static ValueTask IgnoreFaultedAsync(this ValueTask valueTask)
            => valueTask.IgnoreConditionallyCore(FaultedCondition);

        /// <summary>
        /// Prosegue l'esecuzione del seguente task forzando il restituimento di un valore predefinito in
        /// caso il task scatenante fosse fallito a causa di errori non derivanti da cancellazione.
        /// </summary>
        /// <typeparam name="TResult">
        /// Il tipo del risultato restituito dal task scatenante.
        /// </typeparam>
        /// <param name="valueTask">
        /// Il task scatenante con risultato di cui vogliamo ignorare i fallimenti non dovuti da cancellazione.
        /// </param>
        /// <param name="fallbackValue">
        /// Valore da restituire in caso si fosse verificato un errore non derivante da cancellazione.
        /// </param>
        public static ValueTask<TResult>
            IgnoreFaultedAsync<TResult>(this ValueTask<TResult> valueTask, TResult fallbackValue)
            => valueTask.IgnoreConditionallyCore(FaultedCondition, fallbackValue);

        /// <summary>
        /// Prosegue l'esecuzione del seguente task restituendo un valore nel caso il task scatenante
        /// fosse fallito.
        /// </summary>
        /// <typeparam name="TResult">
        /// Il tipo del risultato restituito dal task scatenante.
        /// </typeparam>
        /// <param name="valueTask">
        /// Il task scatenante con risultato di cui vogliamo ignorare i fallimenti non dovuti da cancellazione.
        /// </param>
        public static ValueTask<TResult> IgnoreFaultedAsync<TResult>(this ValueTask<TResult> valueTask)
            => valueTask.IgnoreConditionallyCore(FaultedCondition<TResult>);

        /// <summary>
        /// Verifica se il task è fallito a causa di errori vari.
        /// </summary>
        /// <param name="valueTask">
        /// Task di cui verificare se falliti a causa di un'eccezione diversa da quella di cancellazione.
        /// </param>
        static bool FaultedCondition(ValueTask valueTask) => valueTask.IsFaulted;

        /// <summary>
        /// Cancellations do not count as faults here, so they still propagate from the
        /// IgnoreFaulted overloads.
        /// </summary>
        static bool FaultedCondition<TResult>(ValueTask<TResult> valueTask) => valueTask.IsFaulted;

        /// <summary>
        /// Prosegue l'esecuzione del seguente task se il task sotto processo ha completato il
        /// proprio lavoro elencabile.
        /// </summary>
        /// <param name="valueTask">
        /// Il task sotto processo scatenante dell'esecuzione del successivo.
        /// </param>
        public static ValueTask IgnoreUnsuccessfulAsync(this ValueTask valueTask)
            => valueTask.IgnoreConditionallyCore(UnsuccessfulCondition);

        /// <summary>
        /// Prosegue l'esecuzione del seguente task se il task sotto processo ha completato il
        /// proprio lavoro elencabile. <paramref name="fallbackValue"/> restituito nel caso di
        /// fallimento o cancellazione.
        /// </summary>
        /// <typeparam name="TResult">Il tipo di risultato restituito dal task.</typeparam>
        /// <param name="valueTask">
        /// Il task sotto processo scatenante dell'esecuzione del successivo.
        /// </param>
        /// <param name="fallbackValue">Il risultato predefinito in caso di insuccesso.</param>
        public static ValueTask<TResult> IgnoreUnsuccessfulAsync<TResult>(this ValueTask<TResult> valueTask,
            TResult fallbackValue
        ) => valueTask.IgnoreConditionallyCore(UnsuccessfulCondition, fallbackValue);

        /// <summary>
        /// Prosegue l'esecuzione del seguente task se il task sotto processo ha completato il
        /// proprio lavoro elencabile.
        /// </summary>
        /// <param name="valueTask">
        /// Il task sotto processo scatenante dell'esecuzione del task seguente.
        /// </param>
        public static ValueTask<TResult> IgnoreUnsuccessfulAsync<TResult>(this ValueTask<TResult> valueTask)
            => valueTask.IgnoreConditionallyCore(UnsuccessfulCondition<TResult>);

        /// <summary>
        /// Verifica se il task completato e suo malgrado fallito.
        /// </summary>
        /// <param name="valueTask">
        /// Il task sotto processo per cui verificare l'esito in caso di completamento.
        /// </param>
        static bool UnsuccessfulCondition(ValueTask valueTask)
            => valueTask.IsCanceled || valueTask.IsFaulted;

        /// <summary>
        /// Any cancellation or fault matches here, so only successful results are returned
        /// unchanged.
        /// </summary>
        static bool UnsuccessfulCondition<TResult>(ValueTask<TResult> valueTask)
            => valueTask.IsCanceled || valueTask.IsFaulted;

        /// <summary>
        /// Crea un wrapper di tipo LibValueTask per permettere l'utilizzo del metodo di ultima
        /// istanza multipiattaforma by-design <see cref="LibTask.GetResult"/> al posto del metodo
        /// <see cref="ValueTaskAwaiter.GetResult"/> con en vantaggio derivato dalla minor presenza di codice
        /// non utile ai fini dell'add-in su Revit.
        /// </summary>
        /// <param name="valueTask">Task di cui acquisire l'istanza di LibValueTask.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static LibValueTask AsLibAwaitable(this ValueTask valueTask)
            => new(valueTask);

        /// <summary>
        /// Crea un wrapper di tipo LibValueTask-Awaitable per permettere l'utilizzo del metodo di
        /// ultima istanza multipiattaforma by-design <see cref="LibTask.GetResult"/> al posto del
        /// metodo <see cref="ValueTaskAwaiter{TResult}.GetResult"/> con en vantaggio derivato dalla minor presenza di
        /// codice non utile ai fini dell'add-in su Revit.
        /// </summary>
        /// <typeparam name="T">
        /// Il tipo di risultato eventualmente di questo Task.
        /// Valore utilizzato per agevolare la restituzione di <see cref="LibTask.GetResult()"/> al
        /// posto di <see cref="ValueTaskAwaiter{TResult}.GetResult()"/>.
        /// </typeparam>
        /// <param name="valueTask">Task di cui acquisire l'istanza di LibValueTask.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static LibValueTask<T> AsLibAwaitable<T>(this ValueTask<T> valueTask)
            => new(valueTask);
    }
}
