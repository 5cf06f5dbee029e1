/*
 * Maps a requested parallelism degree to the worker count used.
 */
using PelteVia.Exceptions;
using PelteVia.Threading;

namespace PelteVia.Async.Linq.Internals;

internal static class LinqHelpers
{
    #region Methods

    /// <summary>
    /// Negative throws, zero becomes the CPU-bound MaxConcurrency, positive values pass unchanged.
    /// </summary>
    internal static int NormalizeDegreeOfParallelism(this int value, string paramName)
        => value switch
        {
            < 0 => throw new ArgumentException("Previsto un valore positivo.", paramName),
            0 => TaskQueueWorkload.CpuBound.MaxConcurrency,
            _ => value,
        };

    #endregion Methods
}
