/*
 * Exposes one set of commerce actions (show UI, advanced UI, upsert and delete of categories and
 * articles, order collection and order mapping) through two entry points: direct calls on
 * IAlveroCommerceService and SeTC pipe routes. Both entry points end in the same protected
 * abstract OnXxx methods, so a derived class supplies each action once. Map registers eight routes
 * on the supplied SetcPipeOptions. Each route pairs a private parameter record with a route name,
 * and its lambda unpacks the record fields into the matching OnXxx call. The explicit interface
 * members forward their arguments to the same methods unchanged.
 */
using PelteVia.SeTC;
using PelteVia.SeTC.Options;

namespace ALVERO.CalvoVo.Internals;

/// <summary>
/// Mapper base di AlveroCommerceService: registra le route SeTC e le inoltra ai metodi Onxxx.
/// </summary>
public abstract class BaseAlveroCommerceServiceMapper : IAlveroCommerceServiceMapper
{
    // ═══ Implementazioni astratte - implementate dalla classe derivata ═══

    /// <inheritdoc cref="IAlveroCommerceService.ShowUIAsync"/>
    protected abstract Task OnShowUIAsync(int idNegozio, CancellationToken cancellationToken = default);

    /// <inheritdoc cref="IAlveroCommerceService.ShowAdvUIAsync"/>
    protected abstract Task OnShowAdvUIAsync(int idNegozio, CancellationToken cancellationToken = default);

    /// <inheritdoc cref="IAlveroCommerceService.UpsertCategoriaAsync"/>
    protected abstract Task OnUpsertCategoriaAsync(int idCategoria, CancellationToken cancellationToken = default);

    /// <inheritdoc cref="IAlveroCommerceService.UpsertArticoloAsync"/>
    protected abstract Task OnUpsertArticoloAsync(int idArticolo, CancellationToken cancellationToken = default);

    /// <inheritdoc cref="IAlveroCommerceService.DeleteCategoriaAsync"/>
    protected abstract Task OnDeleteCategoriaAsync(int idCategoria, CancellationToken cancellationToken = default);

    /// <inheritdoc cref="IAlveroCommerceService.DeleteArticoloAsync"/>
    protected abstract Task OnDeleteArticoloAsync(int idArticolo, CancellationToken cancellationToken = default);

    /// <inheritdoc cref="IAlveroCommerceService.CollectOrdiniAsync"/>
    protected abstract Task OnCollectOrdiniAsync(CancellationToken cancellationToken = default);

    /// <inheritdoc cref="IAlveroCommerceService.MapOrdineAsync"/>
    protected abstract Task OnMapOrdineAsync(int idOrdine, int idDocMast, CancellationToken cancellationToken = default);

    // ═══ IAlveroCommerceService explicit implementation - adapter su Onxxx ═══

    Task IAlveroCommerceService.ShowUIAsync(int idNegozio, CancellationToken cancellationToken)
        => OnShowUIAsync(idNegozio, cancellationToken);

    /// <summary>
    /// Like the member above, this is reachable only through an IAlveroCommerceService reference.
    /// It and the ShowAdvUI route both end in OnShowAdvUIAsync, so a derived class implements each
    /// action once for both paths.
    /// </summary>
    Task IAlveroCommerceService.ShowAdvUIAsync(int idNegozio, CancellationToken cancellationToken)
        => OnShowAdvUIAsync(idNegozio, cancellationToken);

    /// <summary>
    /// Forwards the category id and token unchanged. Any validation of the id is left to the
    /// derived OnUpsertCategoriaAsync, since nothing here checks it.
    /// </summary>
    Task IAlveroCommerceService.UpsertCategoriaAsync(int idCategoria, CancellationToken cancellationToken)
        => OnUpsertCategoriaAsync(idCategoria, cancellationToken);

    /// <summary>
    /// Forwards the article id as is; the route registered in Map for UpsertArticolo reaches the
    /// same override.
    /// </summary>
    Task IAlveroCommerceService.UpsertArticoloAsync(int idArticolo, CancellationToken cancellationToken)
        => OnUpsertArticoloAsync(idArticolo, cancellationToken);

    /// <summary>
    /// Category deletion reaches OnDeleteCategoriaAsync by this call and by the DeleteCategoria
    /// route alike, so behaviour stays identical on both paths.
    /// </summary>
    Task IAlveroCommerceService.DeleteCategoriaAsync(int idCategoria, CancellationToken cancellationToken)
        => OnDeleteCategoriaAsync(idCategoria, cancellationToken);

    /// <summary>
    /// Article deletion is forwarded like the other single-id actions; the token is passed through
    /// so the derived class can observe cancellation.
    /// </summary>
    Task IAlveroCommerceService.DeleteArticoloAsync(int idArticolo, CancellationToken cancellationToken)
        => OnDeleteArticoloAsync(idArticolo, cancellationToken);

    /// <summary>
    /// This action takes no id, so only the cancellation token travels to OnCollectOrdiniAsync.
    /// </summary>
    Task IAlveroCommerceService.CollectOrdiniAsync(CancellationToken cancellationToken)
        => OnCollectOrdiniAsync(cancellationToken);

    /// <summary>
    /// Both ids are int and are passed by position, order id first and then IdDocMast. Swapping
    /// them would still compile and would silently map the wrong pair, both here and in the
    /// MapOrdine route lambda.
    /// </summary>
    Task IAlveroCommerceService.MapOrdineAsync(int idOrdine, int idDocMast, CancellationToken cancellationToken)
        => OnMapOrdineAsync(idOrdine, idDocMast, cancellationToken);

    // ═══ Map: registra le route SeTC nella pipe ═══

    /// <inheritdoc/>
    public void Map(SetcPipeOptions options)
    {
        // A null options throws before any Map call runs, so no partial set of routes is ever
        // registered.
        ArgumentNullException.ThrowIfNull(options);

        // Route per ShowUIAsync
        options.Map<ShowUIParams>(
            (req, cancellationToken) => OnShowUIAsync(req.IdNegozio, cancellationToken),
            "ALVERO.CalvoVo.Internals.AlveroCommerceService.ShowUI");

        // Route per ShowAdvUIAsync
        options.Map<ShowAdvUIParams>(
            (req, cancellationToken) => OnShowAdvUIAsync(req.IdNegozio, cancellationToken),
            "ALVERO.CalvoVo.Internals.AlveroCommerceService.ShowAdvUI");

        // Route per UpsertCategoriaAsync
        options.Map<UpsertCategoriaParams>(
            (req, cancellationToken) => OnUpsertCategoriaAsync(req.IdCategoria, cancellationToken),
            "ALVERO.CalvoVo.Internals.AlveroCommerceService.UpsertCategoria");

        // Route per UpsertArticoloAsync
        options.Map<UpsertArticoloParams>(
            (req, cancellationToken) => OnUpsertArticoloAsync(req.IdArticolo, cancellationToken),
            "ALVERO.CalvoVo.Internals.AlveroCommerceService.UpsertArticolo");

        // Route per DeleteCategoriaAsync
        options.Map<DeleteCategoriaParams>(
            (req, cancellationToken) => OnDeleteCategoriaAsync(req.IdCategoria, cancellationToken),
            "ALVERO.CalvoVo.Internals.AlveroCommerceService.DeleteCategoria");

        // Route per DeleteArticoloAsync
        options.Map<DeleteArticoloParams>(
            (req, cancellationToken) => OnDeleteArticoloAsync(req.IdArticolo, cancellationToken),
            "ALVERO.CalvoVo.Internals.AlveroCommerceService.DeleteArticolo");

        // Route per CollectOrdiniAsync
        options.Map<CollectOrdiniParams>(
            (req, cancellationToken) => OnCollectOrdiniAsync(cancellationToken),
            "ALVERO.CalvoVo.Internals.AlveroCommerceService.CollectOrdini");

        // Route per MapOrdineAsync
        options.Map<MapOrdineParams>(
            (req, cancellationToken) => OnMapOrdineAsync(req.IdOrdine, req.IdDocMast, cancellationToken),
            "ALVERO.CalvoVo.Internals.AlveroCommerceService.MapOrdine");
    }

    // ═══ Tipi SeTC per i parametri delle route ═══

    [SetcConvention("ALVERO.CalvoVo.Internals.AlveroCommerceService.ShowUI")]
    private record ShowUIParams(int IdNegozio);

    /// <summary>
    /// The convention string is written separately from the route name passed to options.Map for
    /// this record. Nothing in this class checks that they agree, so keep the two identical when
    /// renaming.
    /// </summary>
    [SetcConvention("ALVERO.CalvoVo.Internals.AlveroCommerceService.ShowAdvUI")]
    private record ShowAdvUIParams(int IdNegozio);

    /// <summary>
    /// The record is private, so only this class can name it, and derived classes never see or
    /// construct it. Its single field becomes the idCategoria argument.
    /// </summary>
    [SetcConvention("ALVERO.CalvoVo.Internals.AlveroCommerceService.UpsertCategoria")]
    private record UpsertCategoriaParams(int IdCategoria);

    /// <summary>
    /// Carries only IdArticolo; the UpsertArticolo lambda in Map reads this field and nothing else.
    /// </summary>
    [SetcConvention("ALVERO.CalvoVo.Internals.AlveroCommerceService.UpsertArticolo")]
    private record UpsertArticoloParams(int IdArticolo);

    /// <summary>
    /// Shares its shape with UpsertCategoriaParams, but it is a distinct type under its own
    /// convention name, so each route stays bound to its own record.
    /// </summary>
    [SetcConvention("ALVERO.CalvoVo.Internals.AlveroCommerceService.DeleteCategoria")]
    private record DeleteCategoriaParams(int IdCategoria);

    /// <summary>
    /// Its single IdArticolo field feeds OnDeleteArticoloAsync through the DeleteArticolo route.
    /// </summary>
    [SetcConvention("ALVERO.CalvoVo.Internals.AlveroCommerceService.DeleteArticolo")]
    private record DeleteArticoloParams(int IdArticolo);

    /// <summary>
    /// Has no fields. The CollectOrdini lambda ignores req, so this record only selects the route.
    /// </summary>
    [SetcConvention("ALVERO.CalvoVo.Internals.AlveroCommerceService.CollectOrdini")]
    private record CollectOrdiniParams();

    /// <summary>
    /// Field order matches OnMapOrdineAsync: IdOrdine first, then IdDocMast. The lambda in Map
    /// reads them by name.
    /// </summary>
    [SetcConvention("ALVERO.CalvoVo.Internals.AlveroCommerceService.MapOrdine")]
    private record MapOrdineParams(int IdOrdine, int IdDocMast);
}
