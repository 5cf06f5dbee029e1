using PelteVia.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace PelteVia.Exceptions;

/// <summary>
/// Extension methods for <see cref="IEnumerable{T}"/> of <see cref="Exception"/> objects.
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public static class ExceptionEnumerableExtensions
{
    /// <summary>
    /// Creates an <see cref="AggregateException"/> with inner exceptions from the source enumerable of <see cref="Exception"/>.
    /// </summary>
    /// <param name="exceptions">The source exceptions to add.</param>
    /// <param name="message">The message of the new <see cref="AggregateException"/>.</param>
    /// <returns>A new <see cref="AggregateException"/> instance with the specified source exceptions of the specified enumerable.</returns>
    public static AggregateException ToAggregateException(this IEnumerable<Exception> exceptions, string? message = null)
    {
        // A null message keeps the default AggregateException message.
        return message == null ? new AggregateException(exceptions) : new AggregateException(message, exceptions);
    }

    /// <summary>
    /// Creates an <see cref="Exception"/> instance of <see cref="AggregateException"/> with enumerated inner exceptions or simplify its actual inner exceptions.
    /// </summary>
    /// <param name="exceptions">The source exceptions to add or simplify.</param>
    /// <param name="message">The message of <see cref="AggregateException"/> in case more than one exception is specified.</param>
    /// <returns>A specific <see cref="Exception"/> instance based on the <paramref name="exceptions"/>.</returns>
    public static Exception? ToAggregateOrSimplified(this IEnumerable<Exception> exceptions, string? message = null)
    {
        // The source is materialized once, so Count and Single do not enumerate it twice.
        return exceptions.AsCollection() switch
        {
            { Count: 1 } e => e.Single(),
            { Count: > 1 } e => e.ToAggregateException(message),
            _ => null
        };
    }

    /// <summary>
    /// Creates an <see cref="AggregateException"/> with enumerated inner exceptions and then throws it.
    /// </summary>
    /// <param name="exceptions">The source exceptions to add.</param>
    /// <param name="message">The message of the new <see cref="AggregateException"/>.</param>
    [DoesNotReturn]
    public static void AggregateAndThrow(this IEnumerable<Exception> exceptions, string? message = null)
    {
        // Throws even for an empty source, giving an AggregateException with no inner exceptions.
        throw exceptions.ToAggregateException(message);
    }

    /// <summary>
    /// Creates an <see cref="Exception"/> instance of <see cref="AggregateException"/> with enumerated inner exceptions or simplify its actual inner exceptions and then throws it if the resulting <see cref="Exception"/> is not <see langword="null"/> (that happens only if at least one exception has been found).
    /// </summary>
    /// <param name="exceptions">The source exceptions to add or simplify.</param>
    /// <param name="message">The message of <see cref="AggregateException"/> in case more than one exception is specified.</param>
    public static void AggregateAndThrowSimplified(this IEnumerable<Exception> exceptions, string? message = null)
    {
        // Rethrow keeps the stack trace of a single exception that has already been thrown.
        exceptions.ToAggregateOrSimplified(message)?.Rethrow();
    }
}
