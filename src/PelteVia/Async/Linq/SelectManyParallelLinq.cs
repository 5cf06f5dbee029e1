using PelteVia.Async.Linq.Internals;
using PelteVia.Threading;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Channels;

namespace PelteVia.Async.Linq;

/// <summary>
/// Every overload funnels into the AsyncAction overload, which runs one reader task, a fixed pool
/// of workers and a single output channel.
/// </summary>
public static class SelectManyParallelLinq
{
    #region Fields

    /// <summary>
    /// One consumer enumerates the result while many workers write to it.
    /// </summary>
    private static readonly UnboundedChannelOptions OutChannelOpts = new()
    {
        SingleReader = true,
        SingleWriter = false
    };

    #endregion Fields

    #region Methods

    /// <summary>
    /// Proietta in modo parallelo ciascun elemento di una sequenza in un IAsyncEnumerable&lt;TOut<![CDATA[>]]> e li concatena in un unico IAsyncEnumerable&lt;TOut<![CDATA[>]]>.
    /// </summary>
    /// <typeparam name="TIn"></typeparam>
    /// <typeparam name="TOut"></typeparam>
    /// <param name="source"></param>
    /// <param name="maxDegreeOfParallelism"></param>
    /// <param name="outputBuilder"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public static IAsyncEnumerable<TOut> SelectManyParallel<TIn, TOut>(
        this IAsyncEnumerable<TIn> source,
        int maxDegreeOfParallelism,
        AsyncAction<TIn, int, ChannelWriter<TOut>> outputBuilder,
        CancellationToken cancellationToken = default)
    {
        // Normalizzazione dei parametri.
        maxDegreeOfParallelism = maxDegreeOfParallelism.NormalizeDegreeOfParallelism(nameof(maxDegreeOfParallelism));

        // Inizializzazione dei canali di input e output.
        var inChannelOpts = new BoundedChannelOptions(maxDegreeOfParallelism)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = false,
            SingleWriter = true
        };
        // Capacity equal to the degree of parallelism applies back-pressure: the reader task waits
        // once that many items are queued and not yet taken.
        var inChannel = Channel.CreateBounded<TIn>(inChannelOpts);
        // The output is unbounded, so TryWrite from the workers never fails while the channel is
        // open; a slow consumer lets output build up in memory.
        var outChannel = Channel.CreateUnbounded<TOut>(OutChannelOpts);
        // Stops the reader and the workers when the consumer stops, also when a worker's failure
        // ends its reading.
        var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var workToken = linkedCts.Token;

        // Viene inizializzato il Task per la lettura dell'enumerable.
        _ = Task.Run(async () =>
        {
            // A failure or cancellation while enumerating the source completes the input with that
            // error, so workers see it when they read and pass it to the output.
            try
            {
                await foreach (var inputItem in source.WithCancellation(workToken).ConfigureAwait(false))
                    await inChannel.Writer.WriteAsync(inputItem, workToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // TryComplete is used so a channel that is already completed does not throw here.
                inChannel.Writer.TryComplete(ex);
                return;
            }

            // Completa l'inChannel.
            inChannel.Writer.Complete();
        }, workToken);

        /*
         * Per ogni worker viene inizializzato un Task, alla fine viene inizializzato un task di completamento di outChannel.
         * Ogni worker legge il messaggio da inChannel ed esegue l'action specificata, scrivendo il risultato su outChannel fino alla fine del messaggi.
         */
        var indexSeq = -1;
        // Counts the workers still running; the last one to finish closes the output.
        var pendingTasks = maxDegreeOfParallelism;
        for (var i = 0; i < maxDegreeOfParallelism; i++)
            _ = Task.Run(async () =>
            {
                try
                {
                    // Each worker drains every item that is available before waiting again, and
                    // leaves the loop when the input is completed and empty.
                    while (await inChannel.Reader.WaitToReadAsync(workToken).ConfigureAwait(false))
                        while (inChannel.Reader.TryRead(out var inputItem))
                        {
                            // Indices are handed out in the order workers take items, so they
                            // count from 0 without gaps but can differ from the source position
                            // when several workers race.
                            var outputIndex = Interlocked.Increment(ref indexSeq);
                            // The builder receives the whole channel and may write any number of
                            // outputs for one item, including none.
                            await outputBuilder(inputItem, outputIndex, outChannel);
                        }
                }
                catch (Exception ex)
                {
                    // The first error completes the output with it; later TryComplete calls have
                    // no effect, so only that error reaches the consumer.
                    outChannel.Writer.TryComplete(ex);
                }

                // Only when every worker has finished does the output complete without an error,
                // so no worker can try to write to an already closed channel.
                if (Interlocked.Decrement(ref pendingTasks) <= 0)
                    outChannel.Writer.TryComplete();
            }, workToken);

        // Avvio il read asincrono.
        return ReadAllThenCancel(outChannel.Reader, linkedCts, cancellationToken);
    }

    #region Overload Action

    /// <summary>
    /// Proietta in modo parallelo ciascun elemento di una sequenza in un IAsyncEnumerable&lt;TOut<![CDATA[>]]> e li concatena in un unico IAsyncEnumerable&lt;TOut<![CDATA[>]]>.
    /// </summary>
    /// <typeparam name="TIn"></typeparam>
    /// <typeparam name="TOut"></typeparam>
    /// <param name="source"></param>
    /// <param name="maxDegreeOfParallelism"></param>
    /// <param name="outputBuilder"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public static IAsyncEnumerable<TOut> SelectManyParallel<TIn, TOut>(
        this IAsyncEnumerable<TIn> source,
        int maxDegreeOfParallelism,
        Action<TIn, int, ChannelWriter<TOut>> outputBuilder,
        CancellationToken cancellationToken = default)
            => source.SelectManyParallel(maxDegreeOfParallelism, outputBuilder.ToAsyncAction(), cancellationToken);

    #endregion Overload Action

    #region Overload SelectManyLinq

    /// <summary>
    /// Proietta in modo parallelo ciascun elemento di una sequenza in un IAsyncEnumerable&lt;TOut<![CDATA[>]]> e li concatena in un unico IAsyncEnumerable&lt;TOut<![CDATA[>]]> .
    /// </summary>
    /// <typeparam name="TIn"></typeparam>
    /// <typeparam name="TOut"></typeparam>
    /// <param name="source"></param>
    /// <param name="maxDegreeOfParallelism"></param>
    /// <param name="selector"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public static IAsyncEnumerable<TOut> SelectManyParallel<TIn, TOut>(
        this IAsyncEnumerable<TIn> source,
        int maxDegreeOfParallelism,
        Func<TIn, int, IAsyncEnumerable<TOut>> selector,
        CancellationToken cancellationToken = default)
    {
        // Zero selects a default concurrency and a negative value throws.
        maxDegreeOfParallelism = maxDegreeOfParallelism.NormalizeDegreeOfParallelism(nameof(maxDegreeOfParallelism));

        // With a single worker the sequential SelectMany avoids the channel and task overhead and
        // keeps source order.
        if (maxDegreeOfParallelism == 1)
            return WithToken(source.SelectMany(selector), cancellationToken);

        // Each inner sequence is copied to the shared output, so items from different sources can
        // interleave.
        async ValueTask ActionWrapper(TIn sourceItem, int sourceIndex, ChannelWriter<TOut> outChannel)
        {
            // Every inner sequence item is awaited with ConfigureAwait(false).
            var outValues = selector(sourceItem, sourceIndex).ConfigureAwait(false);
            await foreach (var outValue in outValues)
                // Se l'output channel è stato chiuso interrompe la scrittura.
                if (!outChannel.TryWrite(outValue))
                    break;
        }

        // Explicit type arguments select the AsyncAction overload for the local function.
        return source.SelectManyParallel<TIn, TOut>(maxDegreeOfParallelism, ActionWrapper, cancellationToken);
    }

    /// <summary>
    /// Proietta in modo parallelo ciascun elemento di una sequenza in un IAsyncEnumerable&lt;TOut<![CDATA[>]]> e li concatena in un unico IAsyncEnumerable&lt;TOut<![CDATA[>]]> .
    /// </summary>
    /// <typeparam name="TIn"></typeparam>
    /// <typeparam name="TOut"></typeparam>
    /// <param name="source"></param>
    /// <param name="maxDegreeOfParallelism"></param>
    /// <param name="selector"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public static IAsyncEnumerable<TOut> SelectManyParallel<TIn, TOut>(
        this IAsyncEnumerable<TIn> source,
        int maxDegreeOfParallelism,
        Func<TIn, IAsyncEnumerable<TOut>> selector,
        CancellationToken cancellationToken = default)
            => source.SelectManyParallel(maxDegreeOfParallelism, (sourceItem, _) => selector(sourceItem), cancellationToken);

    #endregion Overload SelectManyLinq

    #region Overload Action no index

    /// <summary>
    /// Proietta in modo parallelo ciascun elemento di una sequenza in un IAsyncEnumerable&lt;TOut<![CDATA[>]]> e li concatena in un unico IAsyncEnumerable&lt;TOut<![CDATA[>]]> .
    /// </summary>
    /// <typeparam name="TIn"></typeparam>
    /// <typeparam name="TOut"></typeparam>
    /// <param name="source"></param>
    /// <param name="maxDegreeOfParallelism"></param>
    /// <param name="outputBuilder"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public static IAsyncEnumerable<TOut> SelectManyParallel<TIn, TOut>(
        this IAsyncEnumerable<TIn> source,
        int maxDegreeOfParallelism,
        AsyncAction<TIn, ChannelWriter<TOut>> outputBuilder,
        CancellationToken cancellationToken = default)
            => source.SelectManyParallel<TIn, TOut>(maxDegreeOfParallelism, (sourceItem, _, outChannel) => outputBuilder(sourceItem, outChannel), cancellationToken);

    /// <summary>
    /// Proietta in modo parallelo ciascun elemento di una sequenza in un IAsyncEnumerable&lt;TOut<![CDATA[>]]> e li concatena in un unico IAsyncEnumerable&lt;TOut<![CDATA[>]]> .
    /// </summary>
    /// <typeparam name="TIn"></typeparam>
    /// <typeparam name="TOut"></typeparam>
    /// <param name="source"></param>
    /// <param name="maxDegreeOfParallelism"></param>
    /// <param name="outputBuilder"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public static IAsyncEnumerable<TOut> SelectManyParallel<TIn, TOut>(
        this IAsyncEnumerable<TIn> source,
        int maxDegreeOfParallelism,
        Action<TIn, ChannelWriter<TOut>> outputBuilder,
        CancellationToken cancellationToken = default)
            => source.SelectManyParallel(maxDegreeOfParallelism, outputBuilder.ToAsyncAction(), cancellationToken);

    #endregion Overload Action no index

    private static async IAsyncEnumerable<T> ReadAllThenCancel<T>(
        ChannelReader<T> reader,
        CancellationTokenSource workCts,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        try
        {
            await foreach (var item in reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
                yield return item;
        }
        finally
        {
            workCts.Cancel();
            workCts.Dispose();
        }
    }

    private static async IAsyncEnumerable<T> WithToken<T>(
        IAsyncEnumerable<T> source,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await foreach (var item in source.WithCancellation(cancellationToken).ConfigureAwait(false))
            yield return item;
    }

    #endregion Methods
}
