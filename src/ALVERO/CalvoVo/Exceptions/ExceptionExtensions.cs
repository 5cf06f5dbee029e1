/*
 * Filters an aggregate's inner exceptions, dropping managed entity failures and, once the
 * operation token is cancelled, cancellation exceptions, so only other errors remain.
 */
using ALVERO.CalvoVo.Exceptions.Internals;

namespace ALVERO.CalvoVo.Exceptions ;

public static class ExceptionExtensions
{
    public static IEnumerable<Exception> StripManagedFailures(this AggregateException ax, CancellationToken opCancellation)
        => ax.InnerExceptions
             .Where(ex => ex is not ManagedEntityFailure && (ex is not OperationCanceledException || !opCancellation.IsCancellationRequested)) ;
}
