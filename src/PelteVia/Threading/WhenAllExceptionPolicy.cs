namespace PelteVia.Threading;

/// <summary>
/// How awaiting many tasks, or running actions in parallel, deals with their exceptions. Where two
/// names stand for one policy, one is the other's alias.
/// </summary>
public enum WhenAllExceptionPolicy
{
    /// <summary>Throws the first exception (at once where the caller can stop early).</summary>
    ThrowFirst = 0,
    ThrowImmediately = ThrowFirst,
    Default = ThrowFirst,

    /// <summary>Waits for all, then throws the only exception as it is, or an aggregate of them all.</summary>
    ThrowSingleOrAggregate = 1,
    ThrowSimplifiedAggregationAtEnd = ThrowSingleOrAggregate,

    /// <summary>Waits for all, then throws an aggregate of every exception, even a single one.</summary>
    ThrowStrictAggregate = 2,
    ThrowAggregationAtEnd = ThrowStrictAggregate,
    ThrowAggregate = ThrowStrictAggregate,
    CollectAll = ThrowStrictAggregate,

    /// <summary>Waits for all and throws nothing.</summary>
    Suppress = 3,
    Ignore = Suppress,

    /// <summary>Cancels the tasks nobody observes once one fails.</summary>
    CancelAll = 4,
    CancelUnobservedTasks = CancelAll
}
