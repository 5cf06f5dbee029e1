/*
 * Translates between the DisposeAllAsyncHints flags and the parallel flag plus exception policy
 * that DisposeAllAsync takes, so both overloads reach the same logic; for the four policies named
 * here, FromParameters then ToParameters gives back the same pair.
 */
using System.ComponentModel;
using PelteVia.Threading;

namespace PelteVia;

[EditorBrowsable(EditorBrowsableState.Never)]
public static class DisposeAllAsyncHintsExtensions
{
    public static void FromParameters(this ref DisposeAllAsyncHints hints, bool parallelDispose, WhenAllExceptionPolicy exceptionPolicy)
    {
        // Resets to None first, so flags the caller had already set are discarded rather than
        // merged.
        hints = DisposeAllAsyncHints.None;
        if (!parallelDispose)
            hints |= DisposeAllAsyncHints.NoParallel;
        if (exceptionPolicy == WhenAllExceptionPolicy.Suppress)
            hints |= DisposeAllAsyncHints.SuppressExceptions;
        if (exceptionPolicy == WhenAllExceptionPolicy.ThrowFirst)
            hints |= DisposeAllAsyncHints.ThrowFirstException;
        if (exceptionPolicy == WhenAllExceptionPolicy.ThrowStrictAggregate)
            hints |= DisposeAllAsyncHints.StrictlyAggregateExceptions;
    }
    public static (bool parallel, WhenAllExceptionPolicy policy) ToParameters(this DisposeAllAsyncHints hints)
    {
        // Parallel is the default: None yields true, and only NoParallel turns it off.
        bool parallel = !hints.HasFlag(DisposeAllAsyncHints.NoParallel);
        var policy = WhenAllExceptionPolicy.ThrowSingleOrAggregate;
        // If several exception flags are set, the first match wins: Suppress, then ThrowFirst,
        // then StrictAggregate; none falls back to ThrowSingleOrAggregate.
        if (hints.HasFlag(DisposeAllAsyncHints.SuppressExceptions))
            policy = WhenAllExceptionPolicy.Suppress;
        else if (hints.HasFlag(DisposeAllAsyncHints.ThrowFirstException))
            policy = WhenAllExceptionPolicy.ThrowFirst;
        else if (hints.HasFlag(DisposeAllAsyncHints.StrictlyAggregateExceptions))
            policy = WhenAllExceptionPolicy.ThrowStrictAggregate;
        return (parallel, policy);
    }
}
