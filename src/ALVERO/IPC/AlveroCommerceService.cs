/*
 * Pipe handler for shop-commerce requests that hands each hook to ICalvoVo. Shop, category,
 * article and order ids pass through unchanged. Upserts become publish calls and deletes become
 * unpublish calls. The plain show-UI hook republishes the shop, while the advanced hook opens the
 * shop window with the Advanced intent. Each hook returns the ICalvoVo task without awaiting it,
 * so failures reach the pipe caller through that task.
 */
using ALVERO.CalvoVo;
using ALVERO.CalvoVo.Internals;
using ALVERO.CalvoVo.UI.Abstractions;

using Microsoft.Extensions.Logging;

namespace ALVERO.IPC;

class AlveroCommerceService : BaseAlveroCommerceServiceMapper
{
    readonly ICalvoVo                  _calvoVo;
    readonly ILogger<AlveroCommerceService>    _log;

    public AlveroCommerceService(
        ICalvoVo                   calvoVo,
        ILogger<AlveroCommerceService>     log)
    {
        _calvoVo = calvoVo;
        _log          = log;
    }

    /// <summary>
    /// This calls RepublishAsync rather than ShowUIAsync, so no intent is passed.
    /// </summary>
    protected override Task OnShowUIAsync(int idNegozio, CancellationToken cancellationToken = default)
    {
        return _calvoVo.RepublishAsync(idNegozio, cancellationToken);
    }

    /// <summary>
    /// The advanced UI opens the shop's advanced settings.
    /// </summary>
    protected override Task OnShowAdvUIAsync(int idNegozio, CancellationToken cancellationToken = default)
    {
        return _calvoVo.ShowUIAsync(idNegozio, ShopWindowIntent.Advanced, cancellationToken);
    }

    protected override Task OnUpsertCategoriaAsync(int idCategoria, CancellationToken cancellationToken = default)
    {
        return _calvoVo.PublishCategoriaAsync(idCategoria, cancellationToken);
    }

    protected override Task OnUpsertArticoloAsync(int idArticolo, CancellationToken cancellationToken = default)
    {
        return _calvoVo.PublishArticoloAsync(idArticolo, cancellationToken);
    }

    protected override Task OnDeleteCategoriaAsync(int idCategoria, CancellationToken cancellationToken = default)
    {
        return _calvoVo.UnpublishCategoriaAsync(idCategoria, cancellationToken);
    }

    protected override Task OnDeleteArticoloAsync(int idArticolo, CancellationToken cancellationToken = default)
    {
        return _calvoVo.UnpublishArticoloAsync(idArticolo, cancellationToken);
    }

    /// <summary>
    /// No id is passed; what gets collected is decided by the ICalvoVo call.
    /// </summary>
    protected override Task OnCollectOrdiniAsync(CancellationToken cancellationToken = default)
    {
        return _calvoVo.CollectOrdiniAsync(cancellationToken);
    }

    /// <summary>
    /// The order id and idDocMast are passed in that same order.
    /// </summary>
    protected override Task OnMapOrdineAsync(int idOrdine, int idDocMast, CancellationToken cancellationToken = default)
    {
        return _calvoVo.MapOrdineAsync(idOrdine, idDocMast, cancellationToken);
    }
}
