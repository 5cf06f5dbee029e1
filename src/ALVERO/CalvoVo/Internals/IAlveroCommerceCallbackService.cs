/*
 * Declares one asynchronous callback taking an integer identifier and optional cancellation token.
 */
namespace ALVERO.CalvoVo.Internals;

public interface IAlveroCommerceCallbackService
{
    Task OrdineWasUpsertedAsync(Int32 idOrdine, CancellationToken cancellationToken = default);
}
