using PelteVia.Exceptions;
using PelteVia.Linq;
using PelteVia.Threading;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace PelteVia.Async.Linq;

public static class ForEachParallelLinq
{
    #region Methods

    /// <summary>
    /// Esegue l'azione specifica sugli elementi dell'enumerable in modo concorrente.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="source"></param>
    /// <param name="maxDegreeOfParallelism"></param>
    /// <param name="exceptionPolicy"></param>
    /// <param name="asyncAction"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public static async ValueTask ForEachParallel<T>(
        this IAsyncEnumerable<T> source,
        int maxDegreeOfParallelism,
        WhenAllExceptionPolicy exceptionPolicy,
        Func<T, ValueTask> asyncAction,
        CancellationToken cancellationToken = default)
    {
        // Wraps each action so a failure becomes a returned value instead of faulting the worker,
        // which would complete the output channel with that error and stop the remaining items.
        async LibValueTask<ExceptionDispatchInfo?> Runner(T arg)
        {
            try
            {
                // ConfigureAwait(false) keeps continuations off the caller's synchronization
                // context.
                await asyncAction(arg).ConfigureAwait(false);
                return null;
            }
            catch (Exception ex)
            {
                // Capture keeps the original stack trace so a later Throw rethrows it unchanged.
                return ExceptionDispatchInfo.Capture(ex);
            }
        }

        List<ExceptionDispatchInfo>? exceptionsBag = null;
        // Results arrive in completion order, not source order, so exceptions are seen in the
        // order the actions fail.
        await foreach (var ex in source
            .SelectParallel(maxDegreeOfParallelism, Runner, cancellationToken)
            .ConfigureAwait(false))
        {
            // A null entry means the action for that item succeeded.
            if (ex is null)
                continue;

            switch (exceptionPolicy)
            {
                // Option 1:
                // Swallow this exception and just go on.
                case WhenAllExceptionPolicy.Ignore:
                    break;

                // Option 2:
                // Throw the exception as soon as possible.
                case WhenAllExceptionPolicy.ThrowImmediately:
                    // Throw does not return; the break after it only satisfies the switch syntax.
                    ex.Throw();
                    break;

                // Option 3:
                // Collect the exception to throw it at the end.
                case WhenAllExceptionPolicy.ThrowSimplifiedAggregationAtEnd:
                case WhenAllExceptionPolicy.ThrowAggregationAtEnd:
                    // The bag is created only on the first failure, so a run with no errors
                    // allocates nothing. The capacity hint is used only when the count is known
                    // and below 65535, which keeps the cast to int in range.
                    exceptionsBag ??= source.TryGetNonEnumeratedCount(out long size) && size < 65535
                        ? new List<ExceptionDispatchInfo>((int)size)
                        : new List<ExceptionDispatchInfo>();
                    exceptionsBag.Add(ex);
                    break;
            }
        }

        // Option 3 cont:
        if (exceptionPolicy == WhenAllExceptionPolicy.ThrowSimplifiedAggregationAtEnd)
            exceptionsBag?.AggregateAndThrowSimplified();
        else if (exceptionPolicy == WhenAllExceptionPolicy.ThrowAggregationAtEnd)
            exceptionsBag?.AggregateAndThrow();
    }

    /// <summary>
    /// Esegue l'azione specifica sugli elementi dell'enumerable in modo concorrente con il grado di parallelismo predefinito.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="source"></param>
    /// <param name="exceptionPolicy"></param>
    /// <param name="asyncAction"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public static ValueTask ForEachParallel<T>(
        this IAsyncEnumerable<T> source,
        WhenAllExceptionPolicy exceptionPolicy,
        Func<T, ValueTask> asyncAction,
        CancellationToken cancellationToken = default)
            => source.ForEachParallel(maxDegreeOfParallelism: 0, exceptionPolicy, asyncAction, cancellationToken);

    #endregion Methods
}
