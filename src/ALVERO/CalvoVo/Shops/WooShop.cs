/*
 * WooShop adapts the generic RemoteShop pipeline to a WooCommerce store. It publishes tax rates,
 * categories, products with their variations and images, looks up existing remote entities so
 * local ones can be matched to them, and reads remote orders back as local orders. Each publish
 * hook follows the same steps: retrieve the remote counterpart, build a new record with `with`
 * from that copy or from a fresh one, compare the two with `!=`, post only when they differ, and
 * return the mapping. Products read categories and tax rates from context.UploadedCategorie and
 * context.UploadedAliquote, so those entries have to exist before articles that reference them are
 * published. Metadata holding the local database guid marks which remote products, variations and
 * images belong to this installation.
 */
using FirebirdSql.Data.FirebirdClient;

using PelteVia.Collections;
using PelteVia.Collections.Concurrent;
using PelteVia.Data;
using PelteVia.Linq;

using ALVERO.CalvoVo;
using ALVERO.CalvoVo.Data;
using ALVERO.CalvoVo.Data.Evo.Model;
using ALVERO.CalvoVo.Data.Internals;
using ALVERO.CalvoVo.Exceptions;
using ALVERO.CalvoVo.Internals;
using ALVERO.CalvoVo.Model.Ordini;
using ALVERO.CalvoVo.Model.Mappings;
using ALVERO.CalvoVo.Model.Primitives;
using ALVERO.CalvoVo.Model.Remote;
using ALVERO.CalvoVo.Net.Http;
using ALVERO.CalvoVo.Net.Http.Internals;
using ALVERO.CalvoVo.Shops;
using ALVERO.CalvoVo.Shops.Contexts;
using ALVERO.CalvoVo.Model;
using ALVERO.CalvoVo.Model.Internals;
using ALVERO.Text;

using System.Collections;
using System.Runtime.CompilerServices;
using System.Text.Json;
using PelteVia.Async.Linq;
using PelteVia.Threading;
using ALVERO.UI.Elements.Progress;
using PelteVia;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using ALVERO.UI.Elements;

using ALVERO.Hosting;

namespace ALVERO.CalvoVo.Shops;
/// <summary>
/// The base class calls the On* overrides. The private helpers below are shared by the product,
/// variation and category paths.
/// </summary>
class WooShop : RemoteShop
{
	/// <summary>
	/// Used here only for Bootstrapper.DatabaseGuid, which tags and recognises remote data owned by
	/// this installation.
	/// </summary>
	IAlveroHost _alveroHost;

    internal const int EvoTypeId = 11;

	public WooShop(EvoShopParameters parameters, ShopLoader shopLoader, IAlveroHost alveroHost)
		: base(parameters, shopLoader) => _alveroHost = alveroHost;

	/// <summary>
	/// Fetches the store's system status only when the client state has none yet. A second connect
	/// over the same client state therefore sends no request.
	/// </summary>
	protected override async Task OnConnectAsync(IShopContext context, CancellationToken cancellationToken)
	{
		WooShopClient client = context.GetWooConnection();
		if(client.State.PrefetchedStatus is null)
		{
			client.State.PrefetchedStatus = await client.GetSystemStatusAsync(cancellationToken).ConfigureAwait(false);
		}
	}

	/// <summary>
	/// The connection created here is what every context.GetWooConnection() call in this class
	/// returns.
	/// </summary>
	protected override WooShopClient OnInitializeConnection(IShopInitContext context)
		=> new WooShopClient(Parameters, context);

	protected override WooMappingScope OnInitializeMappingScope(in DbCommandScopeOptions options)
		=> new WooMappingScope(Parameters, in options);

	/// <summary>
	/// Finds the remote tax rate by mapping id or by class, then overlays the local name and rate.
	/// A new rate gets Country "IT", while an existing rate keeps its country. For example, remote
	/// "IVA 22" at 22 with country IT, published again unchanged, compares equal: it is only logged
	/// and nothing is posted.
	/// </summary>
	protected override async Task<IRemoteAliquota?> OnPublishAliquotaAsync(IAliquota aliquota, IShopPublishEntityContext context, CancellationToken cancellationToken)
	{
		IRemoteAliquota? remoteEntity = await RetrieveAliquotaAsync(aliquota, context, cancellationToken).ConfigureAwait(false);
		WooTaxRate? remoteTaxRate = remoteEntity as WooTaxRate;
		WooTaxRate newTaxRate = (remoteTaxRate ?? new WooTaxRate(aliquota.Nome, aliquota.Valore))
			with
		{
			Name = aliquota.Nome,
			Rate = aliquota.Valore,
            Country = remoteTaxRate?.Country ?? "IT",
		};

		if (remoteTaxRate is null || newTaxRate != remoteTaxRate)
		{
			newTaxRate = await context.GetWooConnection().PostTaxRateAsync(newTaxRate, cancellationToken).ConfigureAwait(false);
		}
		else
		{
			context.Log.LogInformation($"[{aliquota.ToCompactString()}] Versione remota e locale coincidono");
		}
		// The mapping is returned in both branches. When nothing was posted, it comes from the
		// unchanged remote rate.
		return newTaxRate.AsWooTaxRateMapping();
    }

	/// <summary>
	/// Tax rates are never removed remotely. Returning false reports that nothing was unpublished.
	/// </summary>
	protected override Task<bool> OnUnpublishAliquotaAsync(IRemoteAliquota aliquota, IShopPublishEntityContext context, CancellationToken cancellationToken)
		=> Task.FromResult(false);

	/// <summary>
	/// Publishes one article as a WooCommerce product, then its variations. The product has to be
	/// posted first because PublishVariantiArticoloAsync reads its Id with `!.Value`.
	/// </summary>
	protected override async Task<IRemoteArticolo> OnPublishArticoloAsync(IArticolo articolo, IShopPublishArticoloContext context, CancellationToken cancellationToken)
	{
		IsoCode[] langOrder = context.GetWooConnection().State.LangOrder;

		IRemoteArticolo? remoteEntity = await RetrieveArticoloAsync(articolo, context, cancellationToken).ConfigureAwait(false);
		WooProduct? remoteWooProduct = remoteEntity as WooProduct;
        // The category is always looked up. Further down it replaces whatever categories the
        // remote copy had.
        IRemoteCategoria remoteCategoria = await RetrieveCategoriaAsync(articolo.Categoria, context, cancellationToken).ConfigureAwait(false);
        // The article's tax rate, if it has one, is looked up for a new remote product, or when
        // Scorporo is false or the mapping is not yet established. Otherwise it stays null, which
        // leaves TaxClass unset and sets TaxStatus to None.
        IRemoteAliquota? remoteAliquota = articolo.Aliquota is { } aliquota && (remoteEntity is null || articolo.Scorporo == false || remoteEntity is IMappedRemoteEntity { IsMapped: false })
			? await RetrieveAliquotaAsync(aliquota, context, cancellationToken).ConfigureAwait(false)
			: null;

		// Tags, metadata, categories, images and id lists are copied rather than shared, so the
		// edits below do not alter remoteWooProduct. The != comparison further down relies on the
		// remote copy staying untouched.
		WooTag[]? currentTags = remoteWooProduct?.Tags is { Count: > 0 }
			? remoteWooProduct.Tags.Select(t => t with { }).ToArray()
			: null;
		// A brand-new product starts from the local full name. An existing one keeps its remote
		// fields except those overwritten in this initializer.
		WooProduct newWooProduct = (remoteWooProduct ?? new WooProduct(null, articolo.GetEvoFullName(langOrder, Parameters.PreferAlfanumerico)))
			with
		{
			Categories = remoteWooProduct?.Categories is { } categories ? new List<WooRemoteCategory>(categories) : [],
			Images = remoteWooProduct?.Images is { } images ? images.Select(static i => i with { }).ToList() : [],
			CrossSellIds = remoteWooProduct?.CrossSellIds is { Count: > 0 }
				? new List<int>(remoteWooProduct.CrossSellIds)
				: new List<int>(),
			Description = Parameters.OmitDetails ? null : articolo.Descrizione.GetValueOrFallback(langOrder) is { Content: not null } descrizione ? descrizione.ToHtml() : null,
			MetaData = remoteWooProduct?.MetaData is { } meta
				? meta.Select(m => m with { }).ToList()
				: new List<WooMetaData>(),
			RegularPrice = articolo.ListiniPrezzo.GetValueOrDefault(Parameters.Listino),
			RelatedIds = remoteWooProduct?.RelatedIds is { Count: > 0 }
				? new List<int>(remoteWooProduct.RelatedIds)
				: new List<int>(),
			Sku = Parameters.PreferAlfanumerico
				? articolo.CodAlfaNumerico
				: articolo.CodNumerico,
			StockQuantity = (int)(articolo.Giacenza - articolo.Impegnati),
			Tags = currentTags is not null
				? new List<WooTag>(currentTags)
				: new List<WooTag>(),
			TaxClass = remoteAliquota?.Class,
			Weight = articolo.Peso,
		};
		// When OmitDetails is set, no ISBN, serial or size tags are added, and the description
		// above is null as well.
		if (!Parameters.OmitDetails)
		{
			newWooProduct.Tags.Add(new WooTag(articolo.ISBN));
			newWooProduct.Tags.Add(new WooTag(articolo.CodMatricola));
			// Only the TagliaColore model adds the size as a tag. ColoreTaglia does not.
			if (Parameters.ModelliTaglieColori is        ModelloTaglieColori.TagliaColore)
			{
				newWooProduct.Tags.Add(new WooTag(articolo.Taglia));
			}
        }
		context.Log.LogInformation($"Immagini: {articolo.Immagini.Count}");

		#region MetaData
        // The same guid is written in two formats: N (32 hex digits, no hyphens) and B (in
        // braces). Guid.Parse and Guid.TryParse accept both, so the later checks match either way.
        string guidApp = $"{_alveroHost.Bootstrapper.DatabaseGuid:N}";
		newWooProduct.MetaData.TryAdd("cf", articolo.CodFisc ?? "");
        newWooProduct.MetaData.TryAdd(WooMetaData.EvoId, $"{articolo.Id}");
        newWooProduct.MetaData.TryAdd("it.evolution.Evo4.guid.app", guidApp);
        newWooProduct.MetaData.TryAdd(WooMetaData.EvoDbGuid, $"{_alveroHost.Bootstrapper.DatabaseGuid:B}");
        newWooProduct.MetaData.TryAdd("it.evolution.Evo4.collection_id", $"{articolo.CollectionId}");
        newWooProduct.MetaData.TryAdd("evoCodNumerico", articolo.CodNumerico);
        newWooProduct.MetaData.TryAdd("evoCodAlfaNumerico", articolo.CodAlfaNumerico);

        // Formula and unit of measure are written under configurable keys, and only when they are
        // non-empty.
        if (articolo.Formula is { Length: > 0 })
		{
			newWooProduct.MetaData.TryAdd(Parameters.FormulaMeta, articolo.Formula);
        }
        if (articolo.UnitàMisura is { Length: > 0 })
		{
			newWooProduct.MetaData.TryAdd(Parameters.UnitàMeta, articolo.UnitàMisura);
		}
		#endregion

		// The loop logs only when the Trace level is enabled for this logger.
		foreach(WooMetaData m in newWooProduct.MetaData)
		{
			if(context.Log.IsEnabled(LogLevel.Trace))
			{
				context.Log.LogDebug("[{articolo}] MetaData: \"{key}\" -> {value}", articolo.ToCompactString(), m.Key, m.Value);
			}
		}

		// Categories copied from the remote product are discarded. The product ends up in exactly
		// the retrieved category, or in none when that lookup gave null.
		newWooProduct.Categories.Clear();
        if (remoteCategoria is not null)
		{
			newWooProduct.Categories.Add(remoteCategoria.AsWooCategoryMapping());
		}

		// Taxable only when a remote tax rate was resolved above. Otherwise TaxStatus is None,
		// matching the unset TaxClass.
		newWooProduct = newWooProduct with { TaxStatus = remoteAliquota is null ? WooTaxStatus.None : WooTaxStatus.Taxable };
		// Attributes managed here (variant and colour) are removed. They are added back below only
		// for a product that did not exist remotely.
		newWooProduct.Attributes.RemoveAll(WooProductAttribute.IsEvoVarAttrOrColors);

        #region Immagini

        // When the article's size/colour options point to another database guid, each image file
        // is wrapped with that guid. All other images pass through unchanged.
        var evoImages = articolo.Immagini
            .Select(img => articolo.GetModelloTaglieColoriOptions(context.Catalog).ReferencingDatabaseGuid is { } referencingDbGuid && referencingDbGuid != _alveroHost.Bootstrapper.DatabaseGuid
                ? img with { File = new CloningFileInfoWrapper(img.File, referencingDbGuid) }
                : img
            );
        // Reconciles the product's image list in place: this installation's images are reused or
        // re-uploaded, and its leftovers are deleted from the media library.
        await PublishImmaginiAsync(newWooProduct.Images, evoImages, context, cancellationToken).ConfigureAwait(false);

        #endregion

		// Size and colour attributes are seeded only on creation. TagliaColore adds both,
		// ColoreTaglia adds only colour.
		if(remoteWooProduct is null)
		{
			ModelloTaglieColori mtc = articolo.GetModelloTaglieColori(context.Catalog);
			if(mtc is ModelloTaglieColori.TagliaColore)
			{
				newWooProduct.Attributes.Add(new WooProductAttribute(Parameters.AttrVarTaglieNome, articolo.Taglia));
			}
			if(mtc is ModelloTaglieColori.TagliaColore or ModelloTaglieColori.ColoreTaglia)
			{
                newWooProduct.Attributes.Add(new WooProductAttribute(Parameters.AttrColorsNome, articolo.Colore));
            }
		}

		// The post returns the stored product with its Id, which the variations need. When nothing
		// changed, the remote copy's Id is already set.
		if(remoteEntity is null || newWooProduct != remoteWooProduct)
		{
			newWooProduct = await context.GetWooConnection().PostProductAsync(newWooProduct, cancellationToken).ConfigureAwait(false);
		}
		else
		{
			context.Log.LogInformation($"[{articolo.ToCompactString()}] Versione remota e locale coincidono");
		}

		await PublishVariantiArticoloAsync(articolo, newWooProduct, AttrVarTaglie(), AttrColors(), context, cancellationToken).ConfigureAwait(false);
		return newWooProduct.AsWooProductMapping();

		// An empty or missing attribute name yields null, which makes the variation step strip the
		// variant attribute.
		WooProductAttribute? AttrVarTaglie()
	        => Parameters.AttrVarTaglieNome is { Length: >0 } name
		        ? new(name)
		        : null
		        ;

		// Colour is used when the model includes colours or any variant has a non-empty colour,
		// and only if a colour attribute name is configured.
		WooProductAttribute? AttrColors()
			=> (articolo.GetModelloTaglieColori(context.Catalog) is ModelloTaglieColori.TagliaColore or ModelloTaglieColori.ColoreTaglia || articolo.Varianti.Any(v => v.Colore?.Length > 0))
			&& Parameters.AttrColorsNome is { Length: >0 } name
				? new(name)
				: null
			;
	}
	
	/// <summary>
	/// Syncs the product's variations with the article's variants, keyed by local variant id. It
	/// posts new or changed ones concurrently, deletes orphans, and waits for all of these at the
	/// end.
	/// </summary>
	private async ValueTask PublishVariantiArticoloAsync(IArticolo articolo, WooProduct wooProduct, WooProductAttribute? variantAttr, WooProductAttribute? colorsAttr, IShopPublishArticoloContext context, CancellationToken cancellationToken)
	{
		IsoCode[] langOrder = context.GetWooConnection().State.LangOrder;

		var remoteVariations = new Dictionary<int, WooProductVariation>();

		// Only variations whose EvoId and EvoDbGuid metadata are present and whose guid equals the
		// local one are collected. Those of other installations are left alone. A malformed id or
		// guid makes int.Parse or Guid.Parse throw.
		await foreach(WooProductVariation v in context.GetWooConnection().ListProductVariationsAsync(wooProduct.Id!.Value, cancellationToken).ConfigureAwait(false))
		{
			if(v.MetaData?.GetValueOrDefault(WooMetaData.EvoId)?.Value?.ToString() is { Length: >0 } id && v.MetaData.GetValueOrDefault(WooMetaData.EvoDbGuid)?.Value?.ToString() is { Length: >0 } guid && Guid.Parse(guid) == _alveroHost.Bootstrapper.DatabaseGuid)
			{
				remoteVariations[int.Parse(id)] = v;
			}
		}

		// Images already attached to owned variations form the pool that each variant's first
		// image is matched against. Uploads and media deletions are settled before any variation
		// is built.
		var managedWooImages = new ConcurrentSet<WooImage>(remoteVariations.Values.Select(v => v.Image).Distinct().OfType<WooImage>());
		var imgs = articolo.Varianti.Select(v => v.Immagini.FirstOrDefault()).OfType<EvoImageFile>();
		await PublishImmaginiAsync(managedWooImages, imgs, context, cancellationToken).ConfigureAwait(false);

        // Holds both the variation posts and the orphan deletions, so it is sized for the larger
        // of the two counts.
        var tasks = new List<Task>(Math.Max(articolo.Varianti.Count, remoteVariations.Count));

		foreach(IVarianteArticolo variante in articolo.Varianti)
		{
			try
			{
				string? varSku = Parameters.PreferAlfanumerico
                    ? variante.CodAlfaNumerico
					: variante.CodNumerico;
				varSku = varSku.UncoalesceWhiteSpace();
				// Removing the matched variation leaves only orphans in remoteVariations, which
				// are deleted after the loop.
				remoteVariations.Remove(variante.Id, out WooProductVariation? variation);

				if(variante.Immagini.Count > 1)
				{
					context.Log.LogWarning("[{variante}]: WooCommerce supporta una sola immagine per variante (specificate: {count})", variante, variante.Immagini.Count);
				}
				EvoImageFile? varianteImg = variante.Immagini.FirstOrDefault();

				// Awaits the tax rate upload recorded in the context, so the variant's tax rate
				// has to have an entry in UploadedAliquote.
				WooRemoteTaxRate? iva = variante.Aliquota is IAliquota aliquota
					? (await context.UploadedAliquote[aliquota].ConfigureAwait(false)).AsWooTaxRateMapping()
					: null;

				var newWooProductVar = (variation ?? new WooProductVariation(varSku, variante.Descrizione.GetValueOrFallback(langOrder)!.ToHtml()!))
					with
				{
					Attributes = variation?.Attributes is { Count: >0 } attrs
						? new List<WooProductVariationAttribute>(attrs.Select(static a => a with { }))
						: new List<WooProductVariationAttribute>(capacity: 2),
					Description = variante.Descrizione.GetValueOrFallback(langOrder).ToHtml(),
					Image = varianteImg is not null ? managedWooImages.TryRemove(varianteImg.Slug, EvoImageSlugEquality.SameOriginFileAndTimestamp) : null,
					ManageStock = true,
					MetaData = variation?.MetaData is { } meta
						? meta.Select(m => m with { }).ToList()
						: new List<WooMetaData>(),
					RegularPrice = variante.ListiniPrezzo.GetValueOrDefault(Parameters.Listino),
					Sku = varSku,
					StockQuantity = (int)(variante.Giacenza - variante.Impegnati),
					Status = WooProductStatus.Publish,
					TaxClass = iva?.Class,
					Weight = variante.Peso,
				};

				#region MetaData
				// The product stores EvoDbGuid in B format, while variations store it in N format.
				// Both parse back to the same Guid in the filter above.
				string guidApp = $"{_alveroHost.Bootstrapper.DatabaseGuid:N}";
				newWooProductVar.MetaData.TryAdd(WooMetaData.EvoId, $"{variante.Id}");
				newWooProductVar.MetaData.TryAdd(WooMetaData.EvoDbGuid, guidApp);
				#endregion

				// Without a configured variant attribute, any managed variant attribute is
				// dropped. Otherwise the last matching one is renamed and given the variant's
				// name, or one is added.
				if(variantAttr is null)
				{
					newWooProductVar.Attributes.RemoveAll(WooProductAttribute.IsEvoVarAttr);
				}
				else
				{
					WooProductVariationAttribute? variantAttribute = newWooProductVar.Attributes.LastOrDefault(WooProductAttribute.IsEvoVarAttr);
					if(variantAttribute is null)
					{
						variantAttribute = new(variantAttr.Name, variante.NomeVariante);
						newWooProductVar.Attributes.Add(variantAttribute);
					}
					else
					{
						variantAttribute.Name = variantAttr.Name;
						variantAttribute.Option = variante.NomeVariante;
					}
				}

                // The colour is set only when both a colour attribute and a variant colour exist.
                // Otherwise any managed colour attribute is removed.
                if(colorsAttr is not null && variante.Colore is { } colore)
                {
                    WooProductVariationAttribute? variantAttribute = newWooProductVar.Attributes.LastOrDefault(WooProductAttribute.EvoColorAttrName);
                    if (variantAttribute is null)
                    {
                        variantAttribute = new(colorsAttr.Name, variante.Colore);
                        newWooProductVar.Attributes.Add(variantAttribute);
                    }
                    else
                    {
                        variantAttribute.Option = colore;
                    }
                }
                else
                {
                    newWooProductVar.Attributes.RemoveAll(WooProductAttribute.EvoColorAttrName);
                }

				// Recorded before posting, so the context holds the built variation even when no
				// post happens. A successful post replaces it with the stored one.
				context.Varianti[variante] = newWooProductVar;
				if(variation is null || newWooProductVar != variation)
				{
					// Posts run concurrently and are awaited together at the end. The closure
					// stores the posted variation (with its shop id) in context.Varianti once the
					// post completes.
					tasks.Add(PublishSingleVariantAsync());
					// Declared inside the loop body, so each iteration's closure captures its own
					// variante and newWooProductVar.
					async Task PublishSingleVariantAsync()
					{
						try
						{
							context.Log.LogDebug("[{articolo}, {variante}] {nomeCompleto}", articolo.ToCompactString(), variante.ToCompactString(), variante.ToString(true));
							WooProductVariation postedVar = await context.GetWooConnection().PostProductVariationAsync(wooProduct, newWooProductVar, cancellationToken).ConfigureAwait(false);
							newWooProductVar = postedVar;
							context.Varianti[variante] = postedVar;

							context.Log.LogInformation("[{articolo}, {variante}] Caricamento completato: {mapping}", articolo.ToCompactString(), variante.ToCompactString(), newWooProductVar);
						}
						catch(Exception ex)
						{
							context.Log.LogError(ex, "[{articolo}, {variante}] Caricamento non riuscito", articolo.ToCompactString(), variante.ToCompactString());
							// Rethrowing lets the final WhenAll gather this failure.
							throw;
						}
					}
				}
				else
				{
					context.Log.LogInformation("[{articolo}, {variante}] Versione remota e locale coincidono", articolo.ToCompactString(), variante.ToCompactString());
				}
			}
			catch(Exception ex)
			{
				context.Log.LogError(ex, "[{articolo}, {variante}] Errore durante la generazione della variante", articolo.ToCompactString(), variante.ToCompactString());
				// Any error while building a variant is logged with both codes and then ends the
				// method.
				throw;
			}
		}

		// What remains are owned variations with no local variant. Only those with a positive id
		// are deleted.
		foreach(WooProductVariation v in remoteVariations.Values)
		{
			if(v.Id is int id && id > 0)
			{
				context.Log.LogWarning("Rimozione variante orfana: #{variantId}", id);
				tasks.Add(context.GetWooConnection().DeleteProductVariationAsync(wooProduct, id, cancellationToken));
			}
		}

		// Waits for every post and delete. CollectAll gathers failures instead of stopping at the
		// first one.
		await tasks.WhenAll(WhenAllExceptionPolicy.CollectAll).ConfigureAwait(false);
    }

	/// <summary>
	/// Needs a remote product id. Without one, the method logs a warning and returns false.
	/// </summary>
	protected override async Task<bool> OnUnpublishArticoloAsync(IRemoteArticolo articolo, IShopPublishEntityContext context, CancellationToken cancellationToken)
	{
		if(articolo.RemoteId is not int productId)
		{
			context.Log.LogWarning("Impossibile determinare l'ID dell'articolo da rimuovere ({articolo})", articolo);
			return false;
		}

		// A variant removes only its own variation, not the product that holds the others.
		if(articolo is WooRemoteProduct { VariationId: int variationId })
		{
			await context.GetWooConnection().DeleteProductVariationAsync(articolo, variationId, cancellationToken).ConfigureAwait(false);
			return true;
		}

		await context.GetWooConnection().DeleteProductAsync(productId, cancellationToken).ConfigureAwait(false);
		return true;
	}

	/// <summary>
	/// Same retrieve, overlay, compare and post cycle as tax rates, with the category image
	/// uploaded first.
	/// </summary>
	protected override async Task<IRemoteCategoria> OnPublishCategoriaAsync(ICategoria categoria, IShopPublishEntityContext context, CancellationToken cancellationToken)
	{
        IsoCode[] langOrder = context.GetWooConnection().State.LangOrder;

        IRemoteCategoria? remoteEntity = await RetrieveCategoriaAsync(categoria, context, cancellationToken).ConfigureAwait(false);
        // The null-forgiving operator does not change the value. A missing remote category is
        // handled by the `?.` and `??` below.
        WooCategory remoteWooCategory = (remoteEntity as WooCategory)!;
        // The remote image is copied, so an upload does not alter remoteWooCategory, which the !=
        // comparison below relies on.
        WooImage? img = categoria.Immagine is not null
			? await PublishImmagineAsync(remoteWooCategory?.Image is { } remoteImage ? remoteImage with { } : null, categoria.Immagine, context, cancellationToken).ConfigureAwait(false)
			: null;

        WooCategory newWooCategory = (remoteWooCategory ?? new WooCategory(categoria.Nome.GetValueOrFallback(langOrder) ?? string.Empty))
			with
		{
			// Name falls back from the local name to the remote name to an empty string.
			Name = categoria.Nome.GetValueOrFallback(langOrder) ?? remoteWooCategory?.Name ?? string.Empty,
            Parent = GetParentWooId(categoria, context),
			Image = img,
			Slug = remoteWooCategory?.Slug ?? $"{categoria.Id}-{categoria.GetSlugName()}"
		};
		// A missing local description keeps the remote one instead of clearing it.
		newWooCategory = newWooCategory with { Description = categoria.Descrizione.GetValueOrFallback(langOrder) ?? remoteWooCategory?.Description };

		if(remoteWooCategory is null || newWooCategory != remoteWooCategory)
		{
			newWooCategory = await context.GetWooConnection().PostCategoryAsync(newWooCategory, cancellationToken).ConfigureAwait(false);
		}
		else
		{
			context.Log.LogInformation($"[{categoria.ToCompactString()}] Versione remota e locale coincidono");
		}
		return newWooCategory.AsWooCategoryMapping();
	}

	protected override Task<bool> OnUnpublishCategoriaAsync(IRemoteCategoria categoria, IShopPublishEntityContext context, CancellationToken cancellationToken)
		=> Task.FromResult(false);

	/// <summary>
	/// Uploads only when there is no remote image or its timestamp is not at least the local
	/// file's. A null remote time makes `&gt;=` false, so it uploads too. For example, remote 10:00
	/// against local 10:05 uploads. When no upload is needed, the result is returned without
	/// starting an async method.
	/// </summary>
	protected ValueTask<WooImage?> PublishImmagineAsync(WooImage? remoteWooImage, EvoImageFile img, IShopPublishEntityContext context, CancellationToken cancellationToken = default)
	{
		DateTimeOffset? remoteImgTimeUtc = WooImageData.TryParse(remoteWooImage, out WooImageData remoteImgData)
			? remoteImgData.Slug.LastModifiedUtc
			: remoteWooImage?.DateModifiedGmt;

		if(remoteWooImage is null || !(remoteImgTimeUtc >= img.Slug.LastModifiedUtc))
		{
			return _(this, context, img, remoteWooImage, cancellationToken);

			async ValueTask<WooImage?> _(WooShop self, IShopPublishEntityContext context, EvoImageFile img, WooImage? remoteWooImage, CancellationToken cancellationToken)
			{
				ILogger log = context.Log;
				log.LogInformation($"[{img}]: Upload immagine `{img.File.Name}` ({(img.File.Length / 1024):N1} KiB)...");
				// Passing the known media id asks WordPress to reuse it. The warning below covers
				// the case where a different id comes back.
				WooImageData data = WooImageData.Parse(remoteWooImage);
				int? mediaId = data.WpMediaId;
				WpMedia media = await context.GetWooConnection().PostImageAsync(img, mediaId, cancellationToken).ConfigureAwait(false);
				if(mediaId is not null && media.Id != mediaId)
				{
					log.LogWarning($"[{img}]: Immagine con ID #{mediaId} inesistente, ricaricata con ID #{media.Id}");
				}

				// The full-size URL is required. Without it the upload counts as failed.
				Uri? uploaded = media.MediaDetails.Sizes.Full.SourceUrl;
				if(uploaded is null)
				{
					throw new WooPublicException($"L'istanza WordPress non ha prodotto un URL a seguito dell'upload dell'immagine `{img.File.Name}`.");
				}

				// An existing remote image is updated in place rather than copied. Callers either
				// pass a copy or the instance they intend to replace.
				remoteWooImage ??= new WooImage(uploaded);
				remoteWooImage.Id = media.Id;
				remoteWooImage.Src = uploaded;
				WooImage? remoteImg = remoteWooImage;
				if (remoteImg.Name is null)
				{
					remoteImg.Name = img.RemoteName;
				}
				remoteWooImage.Alt = $"{media.Id}-{img.Slug}";
				// Stamping the local timestamp makes the next run's `>=` check treat this image as
				// current.
				remoteWooImage.DateModifiedGmt = img.Slug.LastModifiedUtc;
				remoteImg = remoteWooImage;
				// Keeps an existing creation time. Otherwise it uses the modification time just
				// set.
				remoteWooImage.DateCreatedGmt = remoteImg.DateCreatedGmt ?? remoteImg.DateModifiedGmt;

				return remoteWooImage;
			}
		}
		context.Log.LogInformation($"[{img}]: Immagine remota già aggiornata.");
		return ValueTask.FromResult(remoteWooImage);
	}

	/// <summary>
	/// Reconciles a remote image collection with local files. This installation's images are pulled
	/// into a pool, each local file reuses a matching pooled image or is uploaded, and the results
	/// are added back. Pooled images left unmatched are deleted from the media library. Images not
	/// tagged with this installation's guid stay in the collection untouched.
	/// </summary>
	protected async Task PublishImmaginiAsync(ICollection<WooImage> collection, IEnumerable<EvoImageFile> immagini, IShopPublishEntityContext context, CancellationToken cancellationToken = default)
	{
		var managedWooImages = new ConcurrentSet<WooImage>(collection.Count);
		// Locked because the parallel uploads below add to the same collection.
		lock(collection)
		{
			while(collection.TryRemove(this._alveroHost.Bootstrapper.DatabaseGuid) is { } img)
			{
                managedWooImages.Add(img);
            }
        }

		// Uploads run with the configured parallelism. CollectAll gathers every failure.
		await immagini.ToAsyncEnumerable().ForEachParallel(Parameters.GetMaxParallel(), WhenAllExceptionPolicy.CollectAll, async img =>
		{
			#region Ricerca immagine
			WooImage? wooImage = managedWooImages.TryRemove(img.Slug, EvoImageSlugEquality.SameOriginFileAndTimestamp);
			#endregion

			wooImage = await PublishImmagineAsync(wooImage, img, context, cancellationToken).ConfigureAwait(false);
			lock (collection)
			{
				// The lock serialises concurrent adds, since the collection is an ordinary
				// ICollection.
				collection.Add(wooImage);
			}
		}, cancellationToken).ConfigureAwait(false);

        // Leftover images without a WordPress media id are dropped from the collection but nothing
        // is deleted for them.
        await managedWooImages.ToAsyncEnumerable().ForEachParallel(Parameters.GetMaxParallel(), WhenAllExceptionPolicy.CollectAll, img =>
        {
            if (WooImageData.Parse(img).WpMediaId is { } id)
            {
                return new ValueTask(context
                    .GetWooConnection()
                    .DeleteMediaAsync(id, cancellationToken));
            }
            return ValueTask.CompletedTask;
        }, cancellationToken).ConfigureAwait(false);
    }

	protected override IAsyncEnumerable<IRemoteAliquota> OnRetrieveAliquoteAsync(IShopOperationContext context, CancellationToken cancellationToken)
		=> context.GetWooConnection().ListTaxRatesAsync(cancellationToken);

	/// <summary>
	/// Tries the mapped remote id first. It then falls back to the snapshot, comparing each class
	/// with the slug of the local name with trailing hyphens trimmed.
	/// </summary>
	protected override async Task<IRemoteAliquota?> OnRetrieveAliquotaAsync(IAliquota aliquota, IShopOperationContext context, CancellationToken cancellationToken)
	{
		if(aliquota.Mapping?.RemoteId is int remoteId)
		{
			WooTaxRate? taxRate = await context.GetWooConnection().TryGetTaxRateAsync(remoteId, cancellationToken).ConfigureAwait(false);
			if(taxRate is not null)
			{
				return taxRate;
			}
		}
		return context.SnapshottedAliquote.Values.OfType<WooTaxRate>().FirstOrDefault(taxRate => taxRate.Class == Slug.Generate(aliquota.Nome).TrimEnd('-'));
    }

	protected override IAsyncEnumerable<IRemoteArticolo> OnRetrieveArticoliAsync(IRemoteCategoria categoria, IShopOperationContext context, CancellationToken cancellationToken)
		=> context.GetWooConnection().ListProductsAsync((categoria as WooRemoteCategory)?.Id, cancellationToken);

	/// <summary>
	/// Looks for the article in this order: mapped id, snapshot by preferred SKU, snapshot by the
	/// other SKU, then an API search by SKU inside the article's uploaded category. The API search
	/// runs only in a publish context whose root object is an article.
	/// </summary>
	protected override async Task<IRemoteArticolo?> OnRetrieveArticoloAsync(IArticolo articolo, IShopOperationContext context, CancellationToken cancellationToken)
	{
		var pubContext = context as IShopPublishContext;
		var sku = this.Parameters.PreferAlfanumerico ? articolo.CodAlfaNumerico : articolo.CodNumerico;
        var altSku = this.Parameters.PreferAlfanumerico ? articolo.CodNumerico : articolo.CodAlfaNumerico;

		if(articolo.Mapping is WooRemoteProduct remoteMapping && await context.GetWooConnection().TryGetProductAsync(remoteMapping.Id, cancellationToken).ConfigureAwait(false) is { } wooProdById)
		{
			return wooProdById;
		}

        bool noSku = false;
		// Only the first snapshot product with that SKU is considered. If it fails _isProperSku,
		// the lookup gives null without checking further entries.
		WooProduct? tryBySku(Predicate<WooProduct> predicate)
		{
            if (context.SnapshottedArticoli.Values.OfType<WooProduct>().FirstOrDefault(predicate.Invoke) is { } wooProd && _isProperSku(wooProd))
			{
				return wooProd;
            }
            return null;
        }

		if(sku is { Length: >0 } && tryBySku(wooProd => wooProd.Sku == sku) is { } wooProdBySku)
		{
			return wooProdBySku;
        }

        if (altSku is { Length: > 0 } && tryBySku(wooProd => wooProd.Sku == altSku) is { } wooProdByAltSku)
        {
            return wooProdByAltSku;
        }

        // Awaits the article's category upload, so that category has to have an UploadedCategorie
        // entry.
        if( pubContext is not null && context.RootObject is IArticolo )
		{
			var catId = (await pubContext.UploadedCategorie[articolo.Categoria].ConfigureAwait(false)).AsWooCategoryMapping().Id;
			ValueTask<WooProduct?> tryProduct(string? ssku)
			{
                if (ssku is null || ssku.Length <= 0)
				{
					return ValueTask.FromResult<WooProduct?>(default);
				}
                return context.GetWooConnection().TryGetProductBySkuAsync(catId, ssku, cancellationToken);
            }

            var wooPrd = await tryProduct(sku).ConfigureAwait(false);
			if (wooPrd is not null && _isProperSku(wooPrd))
			{
				return wooPrd;
			}
            wooPrd = await tryProduct(altSku).ConfigureAwait(false);
			if(wooPrd is not null && _isProperSku(wooPrd))
			{
                return wooPrd;
			}
        }
		// When a SKU match belonged to another article, a publish context gets an empty product
		// with a null id instead of null.
		return noSku && pubContext is not null ? new WooProduct(null, string.Empty) : null;

		// Missing metadata yields null from the helpers below, and `is false` treats null as a
		// match. Only an explicit mismatch counts. A guid mismatch throws, while an article id
		// mismatch sets noSku and rejects.
		bool _isProperSku(WooProduct wooProd)
		{
            if(_remoteDbGuidMatches(wooProd) is false)
            {
                throw new WooPublicException($"Trovato prodotto remoto corrisponente (#{wooProd.Id}) gestito da un'altra installazione di Evolution.")
                {
                    PublicData = {
                        ["woo.conflict.localGuid"] = _alveroHost.Bootstrapper.DatabaseGuid,
                        ["woo.conflict.remoteGuid"] = wooProd.MetaData?.GetValueOrDefault(WooMetaData.EvoDbGuid),
                    }
                };
            }
            if(_remoteArticoloIdMatches(wooProd) is false)
			{
				context.Log.LogWarning($"Trovato prodotto remoto corrispondente (#{wooProd.Id}) ma associato ad un altro articolo (#{wooProd.MetaData?.GetValueOrDefault(WooMetaData.EvoId)}).");
                noSku = true;
                return false;
            }

            return true;
        }

	    bool? _remoteArticoloIdMatches(WooProduct wooProd) => wooProd.MetaData?.GetValueOrDefault(WooMetaData.EvoId)?.Value?.ToString() is string metaVal
	        ? int.TryParse(metaVal, out int remoteArticoloId) && articolo.Id == remoteArticoloId
	        : null;

	    bool? _remoteDbGuidMatches(WooProduct wooProd) => wooProd.MetaData?.GetValueOrDefault(WooMetaData.EvoDbGuid)?.Value?.ToString() is string metaVal
			? Guid.TryParse(metaVal, out Guid remoteDbGuid) && remoteDbGuid == _alveroHost.Bootstrapper.DatabaseGuid
			: null;
    }

    /// <summary>
    /// Tries the mapped id, then a lookup by name under the parent and local id. That lookup needs
    /// a publish context, so any other context throws NotSupportedException.
    /// </summary>
    protected override async Task<IRemoteCategoria?> OnRetrieveCategoriaAsync(ICategoria categoria, IShopOperationContext context, CancellationToken cancellationToken)
	{
		if(categoria.Mapping is WooRemoteCategory remoteMapping && await context.GetWooConnection().TryGetCategoryAsync(remoteMapping.Id, cancellationToken).ConfigureAwait(false) is { } wooCatById)
		{
			return wooCatById;
		}

		string? evoCatName = categoria.Nome.GetValueOrFallback(context.GetWooConnection().State.LangOrder);
		if(context is not IShopPublishContext pubContext)
		{
			throw new NotSupportedException();
		}
		var parentId = GetParentWooId(categoria, pubContext);
		return await context.GetWooConnection().TryGetCategoryByPathAsync(evoCatName, parentId, categoria.Id, cancellationToken).ConfigureAwait(false);
	}

    /// <summary>
    /// Root categories use parent 0. `.Result` blocks until the parent's upload task completes.
    /// </summary>
    static int GetParentWooId(ICategoria categoria, IShopPublishContext context)
		=> categoria.Parent is { } p
			? context.UploadedCategorie[p].Result.AsWooCategoryMapping().Id
			: 0
		;

	/// <summary>
	/// Streams remote orders as local orders and updates UI progress, for example 3 of 40 gives
	/// 0.075. Each order's lines resolve their tax rate and article through the context.
	/// </summary>
	protected override async IAsyncEnumerable<IOrdine> OnRetrieveOrdiniAsync(IShopRetrieveContext context, [EnumeratorCancellation] CancellationToken cancellationToken)
	{
		async ValueTask<IRigaOrdine> mapToEvoLine(WooOrderLine rol)
		{
			IMappedRemoteAliquota? aliquota = rol.TaxClass is { } _taxClass
				? await context.TryResolveAliquotaAsync(new WooRemoteTaxRate(_taxClass), cancellationToken).ConfigureAwait(false)
				: null;
            // A variation id of 0 or less becomes null, so the line resolves to the plain product.
            IMappedRemoteArticolo? articolo = await context.TryResolveArticoloAsync(new WooRemoteProduct(rol.ProductId) { VariationId = rol.VariationId is > 0 and var v ? v : null }, cancellationToken).ConfigureAwait(false);

			return new RigaOrdine(aliquota, articolo)
			{
				Quantità = rol.Quantity,
				Nome = rol.Name ?? rol.Sku ?? string.Empty,
				Cod = rol.Sku,
				ImponibileUnitario = rol.Price!.Value,
				Totale = rol.Total,
				ImpostaTotale = rol.TotalTax,
				Subtotale = rol.Subtotal,
				ImpostaSubtotale = rol.SubtotalTax
			};
        }

		IAsyncCountedEnumerable<WooOrder> remoteOrderList = await context.GetWooConnection().ListOrdersAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
		int curPos = 0;
		await foreach(WooOrder rordine in remoteOrderList.WhereNotNull(true).WithCancellation(cancellationToken).ConfigureAwait(false))
		{
			context.UI.TrySetStatus($"Acquisizione ordine {++curPos} / {remoteOrderList.Count} ...");
			context.UI.Percent = (float)curPos / remoteOrderList.Count;

			// Both codes share the fallback keys. An order carrying only "vat_number" gets that
			// value as both CodFisc and PIva.
			var cfOrder = rordine.MetaData?.GetValueOrDefault("cf")
				?? rordine.MetaData?.GetValueOrDefault("vat_number")
				?? rordine.MetaData?.GetValueOrDefault("vat")
				?? rordine.MetaData?.GetValueOrDefault("_billing_eu_vat_number");
            var pivaOrder = rordine.MetaData?.GetValueOrDefault("piva")
				?? rordine.MetaData?.GetValueOrDefault("vat_number")
                ?? rordine.MetaData?.GetValueOrDefault("vat")
                ?? rordine.MetaData?.GetValueOrDefault("_billing_eu_vat_number");

            AnagraficaOrdine anagOrdine = new AnagraficaOrdine(rordine.Billing.ToDenominazioneString())
			{
				Cap = rordine.Billing.Postcode.UncoalesceWhiteSpace(),
				Città = rordine.Billing.City.UncoalesceWhiteSpace(),
				Email = rordine.Billing.Email.UncoalesceWhiteSpace(),
				Indirizzo = rordine.Billing.ToIndirizzoString(),
				Nazione = (IsoCode?)(rordine.Billing.Country.UncoalesceWhiteSpace() ?? IsoCode.Italian),
				Prov = rordine.Billing.State.UncoalesceWhiteSpace(),
				Telefono = rordine.Billing.Phone.UncoalesceWhiteSpace(),
                CodFisc = cfOrder?.Value?.ToString()?.UncoalesceWhiteSpace(),
                PIva = pivaOrder?.Value?.ToString()?.UncoalesceWhiteSpace(),
            };
			string? shipAnagName = rordine.Shipping.ToDenominazioneString();
			// A shipping party is created only when the shipping name is non-empty.
			AnagraficaOrdine? anagrSpedizione = shipAnagName is { Length: >0 } shipName
				? new AnagraficaOrdine(shipName)
				{
					Cap = rordine.Shipping.Postcode.UncoalesceWhiteSpace(),
					Città = rordine.Shipping.City.UncoalesceWhiteSpace(),
					Email = rordine.Shipping.Email.UncoalesceWhiteSpace(),
					Indirizzo = rordine.Shipping.ToIndirizzoString(),
					Nazione = (IsoCode?)(rordine.Shipping.Country.UncoalesceWhiteSpace() ?? IsoCode.Italian),
					Prov = rordine.Shipping.State.UncoalesceWhiteSpace(),
					Telefono = rordine.Shipping.Phone.UncoalesceWhiteSpace()
				}
				: null;

            Ordine evoOrder = new(rordine, anagOrdine)
            {
				Nota = rordine.CustomerNote.UncoalesceWhiteSpace(),
				DataInserimento = rordine.DateCreatedGmt,
				DataModifica = rordine.DateModifiedGmt,
				AnagraficaSpedizione = anagrSpedizione,
			};
			if (rordine.LineItems is { Count: > 0 } rowli)
			{
				// Lines are mapped one at a time in order. An order without lines gets an empty
				// array instead of null.
				evoOrder.Righe = await rowli.ToAsyncEnumerable()
					.Select((WooOrderLine rol, CancellationToken _) => mapToEvoLine(rol))
					.ToArrayAsync(cancellationToken)
					.ConfigureAwait(false);
            }
			else
			{
				evoOrder.Righe = Array.Empty<IRigaOrdine>();
			}

			evoOrder.MetodoPagamento = rordine.PaymentMethodTitle;
			evoOrder.CodMetodoPagamento = rordine.PaymentMethod;
			evoOrder.RifPagamento = rordine.TransactionId;
			// Shipping method ids are joined with '+' and titles with ", ". For example, flat_rate
			// and local_pickup give "flat_rate+local_pickup".
			evoOrder.CodMetodoSpedizione = string.Join('+', rordine.ShippingLines?.Select(static sl => sl.MethodId) ?? Array.Empty<string>());
			evoOrder.MetodoSpedizione = string.Join(", ", rordine.ShippingLines?.Select(static sl => sl.MethodTitle) ?? Array.Empty<string>());
			evoOrder.ImponibileSpedizione = rordine.ShippingTotal;
			evoOrder.ImpostaSpedizione = rordine.ShippingTax;
			// A missing currency is treated as EUR.
			evoOrder.Valuta = (IsoCode)(rordine.Currency ?? "EUR");
            evoOrder.ScontoPerImponibile = rordine.DiscountTotal;
			evoOrder.ScontoPerImposta = rordine.DiscountTax;
			evoOrder.Totale = rordine.Total;
			evoOrder.TotaleImposta = rordine.TotalTax;


			yield return evoOrder;
		}
	}
}
