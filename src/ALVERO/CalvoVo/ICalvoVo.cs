using ALVERO.CalvoVo.UI.Abstractions;

namespace ALVERO.CalvoVo;

/// <summary>
/// Entry points for shop work started from the business application.
/// </summary>
public interface ICalvoVo
{
	/// <summary>
	/// Apre la finestra di overview per il negozio <paramref name="shopId"/>.
	/// </summary>
	/// <param name="shopId">Identificativo del negozio.</param>
	/// <param name="intent">Intento di inizializzazione della finestra (overview o advanced).</param>
	/// <param name="cancellationToken">Token di cancellazione.</param>
	Task ShowUIAsync(int shopId, ShopWindowIntent intent = ShopWindowIntent.Overview, CancellationToken cancellationToken = default);
	/// <summary>
	/// Aggiorna i prodotti presenti sul negozio <paramref name="shopId"/>.
	/// </summary>
	Task RepublishAsync(int shopId, CancellationToken cancellationToken = default);
	/// <summary>
	/// These take local article or category ids, not shop ids.
	/// </summary>
	Task PublishArticoloAsync(int artId, CancellationToken cancellationToken = default);
	Task PublishCategoriaAsync(int catId, CancellationToken cancellationToken = default);
	Task UnpublishCategoriaAsync(int idCategoria, CancellationToken cancellationToken = default);
	Task UnpublishArticoloAsync(int idArticolo, CancellationToken cancellationToken = default);
	/// <summary>
	/// Takes no shop id.
	/// </summary>
	Task CollectOrdiniAsync(CancellationToken cancellationToken = default);
	/// <summary>
	/// The only member whose token has no default, so callers must pass one.
	/// </summary>
	Task MapOrdineAsync(int idOrdine, int idDocMast, CancellationToken cancellationToken);
}
