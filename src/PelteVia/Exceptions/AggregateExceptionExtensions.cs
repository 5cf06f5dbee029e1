using PelteVia.Linq;
using System;
using System.ComponentModel;
using System.Linq;

namespace PelteVia.Exceptions;

/// <summary>
/// Extension methods for <see cref="AggregateException"/>.
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public static class AggregateExceptionExtensions
{
    /// <summary>
    /// Simplifies the specified exception by returning an exception depending on the number of occurred exceptions.
    /// </summary>
    /// <param name="aggregateException">The aggregate exception.</param>
    /// <returns>The exception.</returns>
    public static Exception? Simplify(this AggregateException aggregateException)
    {
        // A null receiver is rejected here rather than failing later with a
        // NullReferenceException.
        if (aggregateException == null) throw new ArgumentNullException(nameof(aggregateException));
        // No inner exceptions yields null, one yields that inner exception itself, and several
        // yield the aggregate unchanged.
        return aggregateException.InnerExceptions.Count switch
        {
            0 => null,
            1 => aggregateException.InnerExceptions[0],
            _ => aggregateException
        };
    }

    /// <summary>
    /// Simplifies and thrown the specified exception if has occurred at least one exception.
    /// </summary>
    /// <param name="aggregateException">The aggregate exception.</param>
    /// <returns><see langword="false"/> if no exception has occurred; otherwise the simplified exception is thrown.</returns>
    public static bool SimplifyAndThrow(this AggregateException aggregateException)
    {
        // Only a null result (no inner exceptions) returns; any other result is rethrown, so the
        // final return is reached only if Rethrow returns.
        var e = aggregateException.Simplify();
        if (e == null) return false;
        e.Rethrow();
        return false;
    }

    /// <summary>
    /// Catches (ignores) inner exception that satisfy a specific <see cref="Predicate{T}"/>.
    /// </summary>
    /// <remarks>
    /// If the inner exception does not satisfy the <paramref name="predicate"/>, it will be preserved.<br/>
    /// If the inner exception satisfies the <paramref name="predicate"/>, it will still be preserved but the value <see langword="null"/> will be put where the exception point is in the created <see cref="AggregateException"/>.<br/> 
    /// This is done in order to preserve the type of remained exceptions (using <see cref="AggregateException"/>.<see cref="AggregateException.Flatten"/>, it will preserve exceptions types instead of putting them in <see cref="AggregateException"/>).
    /// </remarks>
    /// <param name="aggregateException">The aggregate exception.</param>
    /// <param name="predicate">The predicate for inner exception. If specified <see langword="null"/>, all exceptions will be caught.</param>
    /// <returns>The new <see cref="AggregateException"/>-</returns>
    public static AggregateException Catch(this AggregateException aggregateException, Predicate<Exception>? predicate)
    {
        if (aggregateException == null) throw new ArgumentNullException(nameof(aggregateException));

        // A null predicate catches every inner exception, so the result has none.
        predicate ??= (_) => true;
        // The order of the remaining exceptions follows InnerExceptions.
        return new AggregateException(aggregateException.InnerExceptions.Select(ex =>
        {
            try
            {
                // Caught exceptions map to null and are filtered out below; the others are kept as
                // they are.
                return predicate(ex) ? null : ex;
            }
            catch (Exception e)
            {
                // If the predicate itself throws, that exception takes the place of the one being
                // tested, so it is neither lost nor propagated.
                return e;
            }
        }).WhereNotNull(consistent: true));
    }

    /// <summary>
    /// Catches (ignores) inner exception that are assignable to <typeparamref name="TException"/>
    /// and satisfy the specified predicate (if specified).
    /// </summary>
    /// <remarks>
    /// If the inner exception is not assignable to <typeparamref name="TException"/>, is will be preserved;
    /// otherwise, if <paramref name="predicate"/> is not specified or the exception satisfy its condition, it will still be preserved but the value <see langword="null"/> will be put where the exception point is in the created <see cref="AggregateException"/>.<br/> 
    /// This is done in order to preserve the type of remained exceptions (using <see cref="AggregateException"/>.<see cref="AggregateException.Flatten"/>, it will preserve exceptions types instead of putting them in <see cref="AggregateException"/>).
    /// </remarks>
    /// <typeparam name="TException">The type of exception to catch.</typeparam>
    /// <param name="aggregateException">The aggregate exception.</param>
    /// <param name="predicate">The predicate for inner exception of type <typeparamref name="TException"/>. If specified <see langword="null"/>, all exceptions will be caught.</param>
    /// <returns>The new <see cref="AggregateException"/>-</returns>
    public static AggregateException Catch<TException>(this AggregateException aggregateException, Func<TException, bool>? predicate = null)
        where TException : Exception
    {
        // A null predicate catches every exception of type TException.
        predicate ??= (_) => true;
        // Exceptions of other types fail the type test and are always kept.
        return Catch(aggregateException, ex => ex is TException tEx && predicate(tEx));
    }
}
