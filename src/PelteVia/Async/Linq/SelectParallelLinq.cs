/*
 * Projects each item of an async sequence to one result by running an async selector on
 * SelectManyParallel's workers; each result is written when its selector finishes, so output order
 * can differ from source order.
 */
using System.Threading.Channels;

namespace PelteVia.Async.Linq;

public static class SelectParallelLinq
{
    #region Methods

    /// <summary>
    /// Proietta in modo parallelo ciascun elemento di una sequenza in un nuovo modulo.
    /// </summary>
    /// <typeparam name="TIn"></typeparam>
    /// <typeparam name="TOut"></typeparam>
    /// <param name="source"></param>
    /// <param name="maxDegreeOfParallelism"></param>
    /// <param name="asyncSelector"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public static IAsyncEnumerable<TOut> SelectParallel<TIn, TOut>(
        this IAsyncEnumerable<TIn> source,
        int maxDegreeOfParallelism,
        AsyncFunc<TIn, int, TOut> asyncSelector,
        CancellationToken cancellationToken = default)
    {
        async ValueTask WorkerFunc(TIn sourceItem, int sourceIndex, ChannelWriter<TOut> outChannel)
        {
            var outValue = await asyncSelector(sourceItem, sourceIndex);
            // TryWrite on the unbounded output channel fails only once it is completed, and then
            // the result is dropped.
            outChannel.TryWrite(outValue);
        }

        // Parallelism normalization and cancellation are handled by SelectManyParallel.
        return source.SelectManyParallel<TIn, TOut>(maxDegreeOfParallelism, WorkerFunc, cancellationToken);
    }

    /// <summary>
    /// Ignores the index and forwards to the indexed overload.
    /// </summary>
    public static IAsyncEnumerable<TOut> SelectParallel<TIn, TOut>(
        this IAsyncEnumerable<TIn> source,
        int maxDegreeOfParallelism,
        AsyncFunc<TIn, TOut> asyncSelector,
        CancellationToken cancellationToken = default)
            => source.SelectParallel(maxDegreeOfParallelism, (sourceItem, _) => asyncSelector(sourceItem), cancellationToken);

    #endregion Methods
}
