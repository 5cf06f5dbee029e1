using System;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.ComponentModel;

namespace PelteVia.Threading {
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    public static class TaskExtensions {
        /// <summary>
        /// Continuations built with this option run on the thread that completes the source task,
        /// so the wrappers add no scheduling hop of their own.
        /// </summary>
        const TaskContinuationOptions Immediate = TaskContinuationOptions.ExecuteSynchronously;

        /// <summary>
        /// Verifica se il task è in esecuzione e se non lo è tenta di eseguirlo, restituisce true in
        /// caso di successo, false in caso di fallimento o se il task è già in esecuzione.
        /// </summary>
        /// <param name="task">L'istanza del task per cui si desidera attivare l'esecuzione.</param>
        public static bool TryStart(this Task task) {
            // The null check comes first because reading Status on a null receiver would throw
            // NullReferenceException, not ArgumentNullException.
            if (task is null) throw new System.ArgumentNullException(nameof(task));

            // Only a task in the Created state can be started. Any other status, including
            // promise-style, already scheduled, running and every completed state, returns false
            // without a call to Start.
            bool ok = task.Status == TaskStatus.Created;
            // Start is attempted only when the status check passed, so a task that is already
            // running or finished is never started twice through this path.
            if (ok) task.Start();
            return ok;
        }

        /// <summary>
        /// Restituisce il medesimo task che restituirà il valore solo al completamento del task, in caso
        /// di task condizionale questo verrà restituito indipendentemente dal risultato del task sotto
        /// esecuzione.
        /// La restituzione del medesimo task che verrà utilizzato aiuta a mantenere il monitoraggio
        /// degli eventuali errori/eccezioni.
        /// In quanto tasks è possibile riutilizzarlo in caso di errore del tentativo e richiamare il
        /// periodico "WhenComplete".
        /// Il ValueTask viene restituito allo scopo di evitare un ulteriore allocazione in memoria
        /// che avverrebbe se associato al relativo task tipizzato, il ValueTask viene allocato su stack
        /// mantenendo la funzionalità di gestione tipizzate con un consumo minore di memoria.
        /// </summary>
        /// <typeparam name="TTask">
        /// Il tipo dell'istanza di task, può essere sia un task non tipizzato più veloce (eventuali
        /// istanze del medesimo task), che un task non tipizzato ma comunque meno veloce.
        /// </typeparam>
        /// <param name="task">Task di cui attendere il completamento.</param>
        public static async ValueTask<TTask>
            WhenComplete<TTask>(this TTask task)
            where TTask : Task {
            // A completed task is handed back as is, with no async state machine step. The caller
            // reads its outcome directly from the returned instance.
            if (task.IsCompleted) return task; /* Skip useless task wait */

            // Failures and cancellations are swallowed here so the await only waits for
            // completion. The returned task still carries the original outcome for the caller to
            // inspect.
            await IgnoreUnsuccessfulAsync(task).ConfigureAwait(false);
            return task;
        }

        /// <summary>
        /// Prosegue l'esecuzione del seguente task filtrando eventuali errori di cancellazione.
        /// </summary>
        /// <param name="task">Task di cui voler ignorare i fallimenti solo se dovuti da cancellazione.</param>
        public static Task IgnoreCancellationAsync(this Task task) => task
            .IgnoreConditionallyCore(CancelledCondition);

        /// <summary>
        /// Prosegue l'esecuzione del seguente task forzando il restituimento di un valore predefinito in
        /// caso il task scatenante fosse fallito a causa di cancellazione.
        /// </summary>
        /// <typeparam name="TResult">
        /// Il tipo del risultato restituito dal task scatenante.
        /// </typeparam>
        /// <param name="task">
        /// Il task scatenante con risultato di cui vogliamo ignorare i fallimenti dovuti da cancellazione.
        /// </param>
        /// <param name="defaultOnCanceled">
        /// Valore da restituire in caso si fosse verificato un errore di cancellazione.
        /// </param>
        public static Task<TResult>
            IgnoreCancellationAsync<TResult>(this Task<TResult> task, TResult defaultOnCanceled) =>
            task.IgnoreConditionallyCore(CancelledCondition<TResult>, defaultOnCanceled);

        /// <summary>
        /// Prosegue l'esecuzione del seguente task restituendo un valore predefinito in
        /// caso il task scatenante fosse fallito a causa di cancellazione.
        /// </summary>
        /// <typeparam name="TResult">
        /// Il tipo del risultato restituito dal task scatenante.
        /// </typeparam>
        /// <param name="task">
        /// Il task scatenante con risultato di cui vogliamo ignorare i fallimenti dovuti da cancellazione.
        /// </param>
        public static Task<TResult> IgnoreCancellationAsync<TResult>(this Task<TResult> task)
            => task.IgnoreConditionallyCore(CancelledCondition<TResult>);

        /// <summary>
        /// Verifica se il task è fallito a causa di cancellazione.
        /// </summary>
        /// <param name="task">Task di cui verificare se falliti a causa di cancellazione.</param>
        static bool CancelledCondition(Task task) => task.IsCanceled;

        static bool CancelledCondition<TResult>(Task<TResult> task) => task.IsCanceled;

        /// <summary>
        /// Ignora il risultato del task in base ad una condizione espressa con un predicato.<br/>
        /// Ignorare il risultato significa che il successo (o il fallimento) del task non già di competenza
        /// del seguente task, ma solo la sua conclusione è rilevante.
        /// </summary>
        /// <param name="task">
        /// Task per cui interessa il contesto di conclusione (valore non interessa).
        /// </param>
        /// <param name="predicate">Predicato su cui definire quale risultati ignorare.</param>
        public static Task IgnoreConditionallyAsync(this Task task,
            Predicate<Task> predicate
        ) => task.IgnoreConditionallyCore(predicate);

        /// <summary>
        /// Ignora il risultato del task in base ad una condizione espressa con un predicato.<br/>
        /// Ignorare il risultato significa che il successo (o il fallimento) del task non già di competenza
        /// del seguente task, ma solo la sua conclusione è rilevante.
        /// </summary>
        /// <param name="task">
        /// Task per cui interessa il contesto di conclusione (valore non interessa).
        /// </param>
        /// <param name="predicate">Predicato su cui definire quale risultati ignorare.</param>
        /// <param name="fallbackValue">Valore alternativo se dovesse verificarsi la condizione.</param>
        public static Task<T> IgnoreConditionallyAsync<T>(this Task<T> task,
            Predicate<Task<T>> predicate,
            T fallbackValue
        ) => task.IgnoreConditionallyCore(predicate, fallbackValue);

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
        public static Task<T> IgnoreConditionallyAsync<T>(this Task<T> task,
            Predicate<Task<T>> predicate
        ) => task.IgnoreConditionallyCore(predicate);

        /// <summary>
        /// The shared core for the non-generic overloads. If the predicate matches, the result is a
        /// successful task. Otherwise the source's own outcome, whether success, fault or
        /// cancellation, passes through.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static Task IgnoreConditionallyCore(this Task task,
            Predicate<Task> predicate
        ) {
            // The predicate is tested before anything else. An already-completed task that matches
            // is replaced at once by a completed task, with no continuation allocated.
            if (predicate(task)) return Task.CompletedTask;
            // A completed task that does not match already holds the outcome to forward, so it is
            // returned unchanged.
            if (task.IsCompleted) return task;

            // This token exists only to cancel the second continuation. That makes a cancelled
            // source surface as a Canceled task instead of a faulted one.
            var cts = new System.Threading.CancellationTokenSource();
            // The first continuation sees the final state. Because it runs synchronously, it
            // decides before the second continuation is scheduled.
            return task.ContinueWith(finishedTask => {
                // This recheck is needed because the task was still pending at the first check. A
                // match now ends the continuation normally, and the returned task succeeds.
                if (predicate(task)) return;
                // GetResult rethrows the source's own exception. A fault propagates out and is
                // rethrown by the second continuation. A cancellation of this very task cancels
                // the token instead, so the returned task ends Canceled.
                try { task.GetAwaiter().GetResult(); } catch(OperationCanceledException)
                when(finishedTask.IsCanceled) { cts.Cancel(); }
            }, Immediate)
            .ContinueWith(continuation => continuation.GetAwaiter().GetResult(),
                cts.Token, Immediate, TaskScheduler.Default);
        }

        /// <summary>
        /// This is the generic core. It uses the same steps as the non-generic one, but a matching
        /// predicate yields fallbackValue instead of an empty completion.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static Task<T> IgnoreConditionallyCore<T>(this Task<T> task,
            Predicate<Task<T>> predicate,
            T fallbackValue
        ) {
            // For example, with UnsuccessfulCondition and fallbackValue 0, a task that has already
            // faulted yields a completed task with result 0 and no continuation.
            if (predicate(task)) return Task.FromResult(fallbackValue);
            // A completed task that is not matched is returned as is, so its result or exception
            // reaches the caller unchanged.
            if (task.IsCompleted) return task;

            // As in the non-generic core, cancelling this token turns the returned task Canceled
            // when the source was cancelled and the predicate let that through.
            var cts = new System.Threading.CancellationTokenSource();
            return task.ContinueWith(finishedTask => {
                // This is rechecked on the finished task, because the outcome was unknown at the
                // first check.
                if (predicate(finishedTask)) return fallbackValue;
                // After the token is cancelled, the returned fallbackValue is never observed. The
                // second continuation is cancelled and its result is discarded.
                try { return finishedTask.GetAwaiter().GetResult(); } catch(OperationCanceledException)
                when(finishedTask.IsCanceled) { cts.Cancel(); return fallbackValue; }
            }, Immediate)
            .ContinueWith(continuation => continuation.GetAwaiter().GetResult(),
                cts.Token, Immediate, TaskScheduler.Default);
        }

        /// <summary>
        /// The overload without a fallback uses default(T), for example null for reference types or
        /// 0 for int.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static Task<T> IgnoreConditionallyCore<T>(this Task<T> task,
            Predicate<Task<T>> predicate
        ) => IgnoreConditionallyCore(task, predicate, default);

        /// <summary>
        /// Prosegue l'esecuzione del seguente task filtrando eventuali errori di natura non passati da causa
        /// di cancellazione.
        /// </summary>
        /// <param name="task">
        /// Task di cui voler ignorare i fallimenti solo se non dovuti da cancellazione.
        /// </param>
        public static Task IgnoreFaultedAsync(this Task task) => task
            .IgnoreConditionallyCore(FaultedCondition);

        /// <summary>
        /// Prosegue l'esecuzione del seguente task forzando il restituimento di un valore predefinito in
        /// caso il task scatenante fosse fallito a causa di errori non derivanti da cancellazione.
        /// </summary>
        /// <typeparam name="TResult">
        /// Il tipo del risultato restituito dal task scatenante.
        /// </typeparam>
        /// <param name="task">
        /// Il task scatenante con risultato di cui vogliamo ignorare i fallimenti non dovuti da cancellazione.
        /// </param>
        /// <param name="fallbackValue">
        /// Valore da restituire in caso si fosse verificato un errore non derivante da cancellazione.
        /// </param>
        public static Task<TResult>
            IgnoreFaultedAsync<TResult>(this Task<TResult> task, TResult fallbackValue) => task
            .IgnoreConditionallyCore(FaultedCondition<TResult>, fallbackValue);

        /// <summary>
        /// Prosegue l'esecuzione del seguente task restituendo un valore nel caso il task scatenante
        /// fosse fallito, a causa di errori non derivanti da cancellazione.
        /// </summary>
        /// <typeparam name="TResult">
        /// Il tipo del risultato restituito dal task scatenante.
        /// </typeparam>
        /// <param name="task">
        /// Il task scatenante con risultato di cui vogliamo ignorare i fallimenti non dovuti da cancellazione.
        /// </param>
        public static Task<TResult>
            IgnoreFaultedAsync<TResult>(this Task<TResult> task) => task
            .IgnoreConditionallyCore(FaultedCondition<TResult>);

        /// <summary>
        /// Verifica se il task è fallito a causa di errori non derivanti da cancellazione.
        /// </summary>
        /// <param name="task">
        /// Task di cui verificare se falliti a causa di un'eccezione diversa da quella di cancellazione.
        /// </param>
        static bool FaultedCondition(Task task)
            => task.IsFaulted;

        /// <summary>
        /// This is true only for faults. A cancelled task is not faulted, so cancellations pass
        /// through the IgnoreFaulted overloads.
        /// </summary>
        static bool FaultedCondition<T>(Task<T> task)
            => task.IsFaulted;

        /// <summary>Prosegue l'esecuzione del seguente task filtrando eventuali errori di natura non
        /// passati da causa di cancellazione.</summary>
        /// <param name="task">
        /// Task di cui voler ignorare i fallimenti solo se non dovuti da cancellazione.
        /// </param>
        [Obsolete("Usare IgnoreFaultedAsync o IgnoreUnsuccessfulAsync")]
        public static Task IgnoreFailureAsync(this Task task) => task.IgnoreFaultedAsync();

        /// <summary>
        /// Prosegue l'esecuzione del seguente task in base al risultato del task attuale, se il task
        /// attuale e fallito perché non prima cancellato allora il seguente task restituirà
        /// <paramref name="defaultOnFailure"/> anzichè il risultato. Se non è la causa è differente
        /// allora restituirà quel risultato come gli altri;
        /// </summary>
        /// <typeparam name="TResult">
        /// Il tipo del risultato del task scatenante ed eventale risultato del task seguente.
        /// </typeparam>
        /// <param name="task">Il task scatenante che restituisce un risultato.</param>
        /// <param name="defaultOnFailure">
        /// Il risultato predefinito nel caso il task fosse fallito e non prima cancellato.
        /// </param>
        [Obsolete("Usare IgnoreFaultedAsync o IgnoreUnsuccessfulAsync")]
        public static Task<TResult> IgnoreFailureAsync<TResult>(this Task<TResult> task,
            TResult defaultOnFailure
        ) => task.IgnoreFaultedAsync(defaultOnFailure);

        /// <summary>
        /// Prosegue l'esecuzione del task successivo ignorando l'eventuale fallimento derivato alla
        /// non cancellazione.
        /// </summary>
        /// <typeparam name="TResult">
        /// Il tipo del risultato del task scatenante ed eventale risultato del task seguente.
        /// </typeparam>
        /// <param name="task">Il task scatenante che restituisce un risultato.</param>
        [Obsolete("Usare IgnoreFaultedAsync o IgnoreUnsuccessfulAsync")]
        public static Task<TResult> IgnoreFailureAsync<TResult>(this Task<TResult> task) => task
            .IgnoreFaultedAsync();

        /// <summary>
        /// Prosegue l'esecuzione del seguente task se il task sotto processo ha completato il
        /// proprio lavoro elencabile.
        /// </summary>
        /// <param name="task">
        /// Il task sotto processo scatenante dell'esecuzione del successivo.
        /// </param>
        public static Task IgnoreUnsuccessfulAsync(this Task task) => task
            .IgnoreConditionallyCore(UnsuccessfulCondition);

        /// <summary>
        /// Prosegue l'esecuzione del seguente task se il task sotto processo ha completato il
        /// proprio lavoro elencabile. <paramref name="fallbackValue"/> restituito nel caso di
        /// fallimento o cancellazione.
        /// </summary>
        /// <typeparam name="TResult">Il tipo di risultato restituito dal task.</typeparam>
        /// <param name="task">
        /// Il task sotto processo scatenante dell'esecuzione del successivo.
        /// </param>
        /// <param name="fallbackValue">Il risultato predefinito in caso di insuccesso.</param>
        public static Task<TResult> IgnoreUnsuccessfulAsync<TResult>(this Task<TResult> task,
            TResult fallbackValue
        ) => task.IgnoreConditionallyCore(UnsuccessfulCondition<TResult>, fallbackValue);

        /// <summary>
        /// Prosegue l'esecuzione del seguente task se il task sotto processo ha completato il
        /// proprio lavoro elencabile.
        /// </summary>
        /// <param name="task">
        /// Il task sotto processo scatenante dell'esecuzione del task seguente.
        /// </param>
        public static Task<TResult> IgnoreUnsuccessfulAsync<TResult>(this Task<TResult> task) => task
            .IgnoreConditionallyCore(UnsuccessfulCondition<TResult>);

        /// <summary>
        /// Verifica se il task completato e suo malgrado fallito.
        /// </summary>
        /// <param name="task">
        /// Il task sotto processo per cui verificare l'esito in caso di completamento.
        /// </param>
        static bool UnsuccessfulCondition(Task task)
            => task.IsFaulted || task.IsCanceled;

        /// <summary>
        /// This covers both faulted and cancelled tasks, so only a successful completion keeps its
        /// own result.
        /// </summary>
        static bool UnsuccessfulCondition<T>(Task<T> task)
            => task.IsFaulted || task.IsCanceled;

        /// <summary>
        /// Crea un wrapper di tipo LibTask per permettere l'utilizzo del metodo di ultima istanza
        /// multipiattaforma by-design <see cref="LibTask.GetResult"/> al posto del metodo
        /// <see cref="TaskAwaiter.GetResult"/> con en vantaggio derivato dalla minor presenza di codice
        /// non utile ai fini dell'add-in su Revit.
        /// </summary>
        /// <param name="task">Task di cui acquisire l'istanza di LibTask.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static LibTask AsLibAwaitable(this Task task)
            => new(task);

        /// <summary>
        /// Crea un wrapper di tipo LibTask-Awaitable per permettere l'utilizzo del metodo di ultima
        /// istanza multipiattaforma by-design <see cref="LibTask.GetResult"/> al posto del metodo
        /// <see cref="TaskAwaiter{TResult}.GetResult"/> con en vantaggio derivato dalla minor presenza di codice
        /// non utile ai fini dell'add-in su Revit.
        /// </summary>
        /// <typeparam name="T">
        /// Il tipo di risultato eventualmente di questo Task.
        /// Valore utilizzato per agevolare la restituzione di <see cref="LibTask.GetResult()"/> al
        /// posto di <see cref="TaskAwaiter{TResult}.GetResult()"/>.
        /// </typeparam>
        /// <param name="task">Task di cui acquisire l'istanza di LibTask.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static LibTask<T> AsLibAwaitable<T>(this Task<T> task)
            => new(task);
    }
}
