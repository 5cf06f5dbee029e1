using System.ComponentModel;
using System.Runtime.ExceptionServices;
using PelteVia.Exceptions;
using PelteVia.Threading;

namespace PelteVia;

/// <summary>
/// Hidden from IntelliSense; the methods appear as extensions on sequences of IDisposable.
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public static class DisposableEnumerableExtensions
{
    /// <summary>
    /// Esegue Dispose su tutti i membri indicati. Ogni nuovo tentativo di dispose se produce una eccezione, viene stipato dentro una <see cref="AggregateException"/>.
    /// </summary>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="items"/> è <see langword="null"/>.
    /// </exception>
    /// <exception cref="AggregateException">
    /// Se una o più distruzioni hanno provocato un'eccezione. Il campo <see cref="AggregateException.InnerExceptions"/> conterrà tutte le eccezioni generate.
    /// </exception>
    public static void DisposeAll<TDisposable>(this IEnumerable<TDisposable> items) where TDisposable : IDisposable
    {
        // Checked before enumeration, so a null throws ArgumentNullException rather than failing
        // inside the loop.
        if (items is null)
        {
            throw new ArgumentNullException(nameof(items));
        }
        // Allocated only on the first failure, so a run with no failures allocates nothing.
        List<Exception>? exceptions = null;
        // Every item is attempted even after an earlier one throws.
        foreach (var item in items)
        {
            try
            {
                if (item is not null)
                    item.Dispose();
            }
            catch (Exception ex)
            {
                if (exceptions is null)
                    exceptions = items.TryGetNonEnumeratedCount(out int tryGetCount) ? new(tryGetCount) : [];
                exceptions.Add(ex);
            }
        }
        if (exceptions is not null && exceptions.Count > 0)
        {
            // Even a single failure comes wrapped in an AggregateException.
            throw new AggregateException(exceptions);
        }
    }

    /// <summary>
    /// Esegue DisposeAsync o Dispose su tutti i membri indicati. 
    /// </summary>
    /// <param name="parallelDispose">Se <see langword="true"/>, distrugge in parallelo, altrimenti in serie.</param>
    /// <param name="exceptionPolicy">Politica riguardanti le eccezioni da utilizzare qualora vi siano problemi con la distruzione.</param>
    /// <exception cref="AggregateException">Lanciata se, ci sono stati problemi con la distruzione. Il contenuto dell'<see cref="AggregateException"/> è il <see cref="ExceptionDispatchInfo"/> in cui si sono verificati.</exception>
    public static async ValueTask DisposeAllAsync<TDisposable>(this IEnumerable<TDisposable> items, bool parallelDispose = true, WhenAllExceptionPolicy exceptionPolicy = WhenAllExceptionPolicy.ThrowSingleOrAggregate) where TDisposable : IDisposable
    {
        // Same flow as the IAsyncDisposable overload, except that here parallel is the default.
        int count = items.TryGetNonEnumeratedCount(out int tryGetCount) ? tryGetCount : -1;
        switch (count)
        {
            case 0:
                return;
            case 1:
                parallelDispose = false;
                if (exceptionPolicy == WhenAllExceptionPolicy.ThrowSingleOrAggregate)
                    exceptionPolicy = WhenAllExceptionPolicy.ThrowFirst;
                break;
        }
        if (parallelDispose)
        {
            await items
                .Select(item =>
                {
                    // Each item becomes a Task so the whole set can be awaited together. Null
                    // items count as already completed.
                    return item is not null ? DisposeAsyncLongPathFallback(item).AsTask() : Task.CompletedTask;
                })
                .WhenAll(exceptionPolicy: exceptionPolicy)
                .ConfigureAwait(false);
            return;
        }
        List<ExceptionDispatchInfo>? exceptions = null;
        if (exceptionPolicy is WhenAllExceptionPolicy.ThrowSingleOrAggregate or WhenAllExceptionPolicy.ThrowStrictAggregate)
        {
            exceptions = count > 0 ? new(count) : [];
        }
        foreach (var item in items)
        {
            try
            {
                // Items that also implement IAsyncDisposable get their own DisposeAsync; the rest
                // get Dispose.
                if (item is not null)
                    await DisposeAsyncLongPathFallback(item).ConfigureAwait(false);
            }
            catch (Exception ex) when (exceptionPolicy != WhenAllExceptionPolicy.ThrowFirst)
            {
                if (exceptionPolicy is WhenAllExceptionPolicy.ThrowSingleOrAggregate or WhenAllExceptionPolicy.ThrowStrictAggregate)
                {
                    exceptions!.Add(ExceptionDispatchInfo.Capture(ex));
                    continue;
                }
            }
        }
        if (exceptionPolicy == WhenAllExceptionPolicy.ThrowSingleOrAggregate)
        {
            exceptions?.AggregateAndThrowSimplified();
        }
        else if (exceptionPolicy == WhenAllExceptionPolicy.ThrowStrictAggregate && exceptions is { Count: > 0 })
        {
            exceptions.AggregateAndThrow();
        }
    }
    /// <summary>
    /// Esegue DisposeAsync o Dispose su tutti i membri indicati. 
    /// </summary>
    /// <param name="hints">Suggerimenti di distruzione parallela e politica sulle eccezioni.</param>
    public static ValueTask DisposeAllAsync<TDisposable>(this IEnumerable<TDisposable> items, DisposeAllAsyncHints hints) where TDisposable : IDisposable
    {
        (bool parallel, WhenAllExceptionPolicy policy) = hints.ToParameters();
        return items.DisposeAllAsync(parallel, policy);
    }

    /// <summary>
    /// Rende l'enumerabile distruggibile in modo che ciascun elemento verrà distrutto al momento della distruzione. Ogni elemento sarà distrutto in ordine di arrivo.
    /// </summary>
    /// <param name="enumerable">L'enumerabile da irregimentare.</param>
    /// <returns>Un oggetto <see cref="DisposableEnumerable{T}"/>.</returns>
    public static DisposableEnumerable<TDisposable> AsDisposable<TDisposable>(this IEnumerable<TDisposable> enumerable) where TDisposable : IDisposable
        => new(Guard.GetNotNull(enumerable, nameof(enumerable)));

    /// <summary>
    /// Prefers the native DisposeAsync. Otherwise Dispose runs on the calling thread, without
    /// Task.Run, and its exception comes back through the returned ValueTask.
    /// </summary>
    internal static ValueTask DisposeAsyncLongPathFallback(IDisposable disposable)
    {
        if (disposable is not IAsyncDisposable asyncDisposable)
            return disposable.ToAsyncDisposable(false).DisposeAsync();
        return asyncDisposable.DisposeAsync();
    }
}
