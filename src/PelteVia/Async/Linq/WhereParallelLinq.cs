using System.Threading.Channels;

namespace PelteVia.Async.Linq;

/// <summary>
/// Evaluates the predicate concurrently; kept items are returned in completion order, not source
/// order.
/// </summary>
public static class WhereParallelLinq
{
    #region Methods

    /// <summary>
    /// Filtra in modo parallelo una sequenza IAsyncEnumerable&lt;T<![CDATA[>]]> in base a un predicato.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="source"></param>
    /// <param name="maxDegreeOfParallelism"></param>
    /// <param name="asyncPredicate"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public static IAsyncEnumerable<T> WhereParallel<T>(
        this IAsyncEnumerable<T> source,
        int maxDegreeOfParallelism,
        AsyncFunc<T, int, bool> asyncPredicate,
        CancellationToken cancellationToken = default)
    {
        // Writes zero or one output per item, so filtering reuses the flattening pipeline.
        async ValueTask SelectFunc(T sourceItem, int sourceIndex, ChannelWriter<T> outputBuilder)
        {
            // A predicate exception completes the output with that error and ends the enumeration.
            var result = await asyncPredicate(sourceItem, sourceIndex);

            // Se la condizione del predicato è soddisfatta scrive il valore nel canale di output.
            if (result)
                outputBuilder.TryWrite(sourceItem);
        }

        // Explicit type arguments select the AsyncAction overload for the local function.
        return source.SelectManyParallel<T, T>(maxDegreeOfParallelism, SelectFunc, cancellationToken);
    }

    /// <summary>
    /// Filtra in modo parallelo una sequenza IAsyncEnumerable&lt;T<![CDATA[>]]> in base a un predicato.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="source"></param>
    /// <param name="maxDegreeOfParallelism"></param>
    /// <param name="asyncPredicate"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public static IAsyncEnumerable<T> WhereParallel<T>(
        this IAsyncEnumerable<T> source,
        int maxDegreeOfParallelism,
        AsyncFunc<T, bool> asyncPredicate,
        CancellationToken cancellationToken = default)
            => source.WhereParallel(maxDegreeOfParallelism, (sourceItem, _) => asyncPredicate(sourceItem), cancellationToken);

    #endregion Methods
}
