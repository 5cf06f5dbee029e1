using System.ComponentModel;
using System.Runtime.ExceptionServices;
using PelteVia.Exceptions;
using PelteVia.Threading;

namespace PelteVia;

/// <summary>
/// Hidden from IntelliSense; the methods appear as extensions on sequences of IAsyncDisposable.
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public static class AsyncDisposableEnumerableExtensions
{
    /// <summary>
    /// Esegue DisposeAsync su tutti i membri indicati. Ogni nuovo tentativo di dispose se produce una eccezione, viene stipato dentro l'enumerabile.
    /// </summary>
    /// <param name="items">Elementi da distruggere.</param>
    /// <param name="parallelDispose">Se <see langword="true"/>, distrugge in parallelo, altrimenti in serie.</param>
    /// <param name="exceptionPolicy">Politica riguardanti le eccezioni da utilizzare qualora vi siano problemi con la distruzione.</param>
    /// <exception cref="AggregateException">Lanciata se, ci sono stati problemi con la distruzione. Il contenuto dell'<see cref="AggregateException"/> è il <see cref="ExceptionDispatchInfo"/> in cui si sono verificati.</exception>
    public static async ValueTask DisposeAllAsync<TAsyncDisposable>(this IEnumerable<TAsyncDisposable> items, bool parallelDispose = false, WhenAllExceptionPolicy exceptionPolicy = WhenAllExceptionPolicy.ThrowSingleOrAggregate) where TAsyncDisposable : IAsyncDisposable
    {
        // -1 means the count is unknown without enumerating, so neither shortcut below applies.
        int count = items.TryGetNonEnumeratedCount(out int tryGetCount) ? tryGetCount : -1;
        switch (count)
        {
            // A sequence known to be empty returns without being enumerated.
            case 0:
                return;
            // With one item there is nothing to run in parallel. ThrowSingleOrAggregate becomes
            // ThrowFirst, so the only failure propagates as itself.
            case 1:
                parallelDispose = false;
                if (exceptionPolicy == WhenAllExceptionPolicy.ThrowSingleOrAggregate)
                    exceptionPolicy = WhenAllExceptionPolicy.ThrowFirst;
                break;
        }
        if (parallelDispose)
        {
            await items
                .Select(async item =>
                {
                    // Null items are skipped, not counted as failures.
                    if (item is null) return;
                    await item.DisposeAsync().ConfigureAwait(false);
                })
                .WhenAll(exceptionPolicy: exceptionPolicy)
                .ConfigureAwait(false);
            return;
        }
        List<ExceptionDispatchInfo>? exceptions = null;
        // A list is kept only for the aggregating policies, presized when the count is known; -1
        // gives a growing list.
        if (exceptionPolicy is WhenAllExceptionPolicy.ThrowSingleOrAggregate or WhenAllExceptionPolicy.ThrowStrictAggregate)
        {
            exceptions = count > 0 ? new(count) : [];
        }
        foreach (TAsyncDisposable? item in items)
        {
            // Under ThrowFirst the filter lets the exception escape at once, leaving later items
            // undisposed. Under Suppress it is caught, dropped, and the loop goes on.
            try
            {
                if (item is not null)
                {
                    await item.DisposeAsync().ConfigureAwait(false);
                }
            }
            catch (Exception ex) when (exceptionPolicy != WhenAllExceptionPolicy.ThrowFirst)
            {
                if (exceptionPolicy is WhenAllExceptionPolicy.ThrowSingleOrAggregate or WhenAllExceptionPolicy.ThrowStrictAggregate)
                {
                    // Capture keeps the original stack trace for the later rethrow.
                    exceptions!.Add(ExceptionDispatchInfo.Capture(ex));
                    continue;
                }
            }
        }
        // Under Suppress nothing is thrown even if items failed.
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
    /// Esegue DisposeAsync su tutti i membri indicati. Ogni nuovo tentativo di dispose se produce una eccezione, viene stipato dentro l'enumerabile.
    /// </summary>
    /// <param name="hints">Suggerimenti di distruzione parallela e politica sulle eccezioni.</param>
    public static ValueTask DisposeAllAsync<TAsyncDisposable>(this IEnumerable<TAsyncDisposable> items, DisposeAllAsyncHints hints) where TAsyncDisposable : IAsyncDisposable
    {
        (bool parallel, WhenAllExceptionPolicy policy) = hints.ToParameters();
        // Flags decode to the parameters; with no NoParallel flag, disposal runs in parallel.
        return items.DisposeAllAsync(parallel, policy);
    }
    /// <summary>
    /// Rende l'enumerabile asincrona distruggibile.
    /// </summary>
    public static AsyncDisposableEnumerable<T> AsAsyncDisposable<T>(this IEnumerable<T> enumerable, DisposeAllAsyncHints hints = DisposeAllAsyncHints.None) where T : IAsyncDisposable
        => new(Guard.GetNotNull(enumerable, nameof(enumerable)), hints);
    /// <summary>
    /// Rende l'enumerabile asincrona distruggibile.
    /// </summary>
    public static AsyncDisposableEnumerable<T> AsAsyncDisposable<T>(this IEnumerable<T> enumerable, bool parallelDispose, WhenAllExceptionPolicy exceptionPolicy = WhenAllExceptionPolicy.ThrowSingleOrAggregate) where T : IAsyncDisposable
    {
        // FromParameters takes this by ref and replaces it, so the starting value is only a
        // placeholder.
        DisposeAllAsyncHints hints = DisposeAllAsyncHints.None;
        hints.FromParameters(parallelDispose, exceptionPolicy);
        return new(Guard.GetNotNull(enumerable, nameof(enumerable)), hints);
    }
}
