using PelteVia.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.ExceptionServices;

namespace PelteVia.Exceptions;

/// <summary>
/// Extension methods for <see cref="IEnumerable{T}"/> of <see cref="ExceptionDispatchInfo"/> objects.
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public static class ExceptionDispatchInfoEnumerableExtensions
{
    /// <summary>
    /// Creates an enumerable of exceptions by the specified enumerable of <see cref="ExceptionDispatchInfo"/>.
    /// </summary>
    /// <param name="exceptions">The exceptions to unwrap.</param>
    /// <returns>The enumerable containing the exceptions.</returns>
    public static IEnumerable<Exception> GetSourceExceptions(this IEnumerable<ExceptionDispatchInfo> exceptions)
    {
        // Lazy projection: each enumeration of the result re-enumerates the source.
        return exceptions.Select(static edi => edi.SourceException);
    }

    /// <summary>
    /// Creates an <see cref="AggregateException"/> with inner exceptions from the source enumerable of <see cref="ExceptionDispatchInfo"/>.
    /// </summary>
    /// <param name="exceptions">The source exceptions to add.</param>
    /// <param name="message">The message of the new <see cref="AggregateException"/>.</param>
    /// <returns>A new <see cref="AggregateException"/> instance with aggregated source exceptions of the specified enumerable.</returns>
    public static AggregateException ToAggregateException(this IEnumerable<ExceptionDispatchInfo> exceptions, string? message = null)
    {
        // The two-argument overload is avoided for a null message so the default
        // AggregateException message is used.
        return message == null ? new AggregateException(exceptions.GetSourceExceptions()) : new AggregateException(message, exceptions.GetSourceExceptions());
    }

    /// <summary>
    /// Creates an <see cref="ExceptionDispatchInfo"/> instance of <see cref="AggregateException"/> with enumerated inner exceptions or simplify its actual inner exceptions.
    /// </summary>
    /// <param name="exceptions">The source exceptions to add or simplify.</param>
    /// <param name="message">The message of <see cref="AggregateException"/> in case more than one exception is specified.</param>
    /// <returns>A specific <see cref="ExceptionDispatchInfo"/> instance based on the <paramref name="exceptions"/>.</returns>
    public static ExceptionDispatchInfo? ToAggregateOrSimplified(this IEnumerable<ExceptionDispatchInfo> exceptions, string? message = null)
    {
        // The source is materialized once, so Count and Single do not enumerate it twice.
        return exceptions.AsCollection() switch
        {
            { Count: 1 } e => e.Single(),
            { Count: > 1 } e => ExceptionDispatchInfo.Capture(e.ToAggregateException(message)),
            _ => null
        };
    }

    /// <summary>
    /// Creates an <see cref="AggregateException"/> with enumerated inner exceptions and then throws it.
    /// </summary>
    /// <param name="exceptions">The source exceptions to add.</param>
    /// <param name="message">The message of the new <see cref="AggregateException"/>.</param>
    [DoesNotReturn]
    public static void AggregateAndThrow(this IEnumerable<ExceptionDispatchInfo> exceptions, string? message = null)
    {
        // Throws even for an empty source, giving an AggregateException with no inner exceptions.
        throw exceptions.ToAggregateException(message);
    }

    /// <summary>
    /// Creates an <see cref="ExceptionDispatchInfo"/> instance of <see cref="AggregateException"/> with enumerated inner exceptions or simplify its actual inner exceptions and then throws it if <see cref="ExceptionDispatchInfo"/> is not <see langword="null"/> (that happens only if at least one exception has been found).
    /// </summary>
    /// <param name="exceptions">The source exceptions to add or simplify.</param>
    /// <param name="message">The message of <see cref="AggregateException"/> in case more than one exception is specified.</param>
    public static void AggregateAndThrowSimplified(this IEnumerable<ExceptionDispatchInfo> exceptions, string? message = null)
    {
        // Throw restores the captured stack trace of a single item; nothing happens when the
        // source is empty.
        exceptions.ToAggregateOrSimplified(message)?.Throw();
    }
}
