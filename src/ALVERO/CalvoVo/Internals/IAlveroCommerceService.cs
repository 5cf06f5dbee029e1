/*
 * Declares eight asynchronous operations; all but one take integer identifiers, and each accepts
 * an optional cancellation token defaulting to none.
 */
namespace ALVERO.CalvoVo.Internals;

public interface IAlveroCommerceService
{
    Task ShowUIAsync(Int32 idNegozio, CancellationToken cancellationToken = default);
    Task ShowAdvUIAsync(Int32 idNegozio, CancellationToken cancellationToken = default);
    Task UpsertCategoriaAsync(Int32 idCategoria, CancellationToken cancellationToken = default);
    Task UpsertArticoloAsync(Int32 idArticolo, CancellationToken cancellationToken = default);
    Task DeleteCategoriaAsync(Int32 idCategoria, CancellationToken cancellationToken = default);
    Task DeleteArticoloAsync(Int32 idArticolo, CancellationToken cancellationToken = default);
    /// <summary>
    /// Only member with no identifier parameter, so callers pass at most the token.
    /// </summary>
    Task CollectOrdiniAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Only member taking two identifiers, both placed before the token.
    /// </summary>
    Task MapOrdineAsync(Int32 idOrdine, Int32 idDocMast, CancellationToken cancellationToken = default);
}
