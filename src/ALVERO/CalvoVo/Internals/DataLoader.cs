using System.Runtime.CompilerServices;

using ALVERO.CalvoVo.Data.Evo.Internals.Models;
using ALVERO.CalvoVo.Data.Evo.Internals.Sql;
using ALVERO.CalvoVo.Model;
using ALVERO.CalvoVo.Model.Internals;
using ALVERO.CalvoVo.Model.Primitives;

using PelteVia.Collections;

namespace ALVERO.CalvoVo.Internals;

/// <summary>
/// Carica dalle tabelle di Evo gli articoli da pubblicare, con categorie (e loro parent), aliquote,
/// descrizioni per lingua, listini, varianti (taglie/colori) e immagini.
/// </summary>
/// <remarks>
/// Every query runs in the fetch transaction of <paramref name="scope"/>, whose time stamps the
/// loaded entities (SnapshottedAt). Categories and VAT rates are read once and shared by all the
/// articles. Articles are read one at a time, as they are enumerated.
/// </remarks>
internal sealed class DataLoader(EvoSqlQueryScope scope, EvoImageLoader imageLoader) : IDisposable
{
    private Task? _init;
    private DateTimeOffset _snapshottedAt;
    private readonly Dictionary<int, Categoria> _categorie = new();
    private readonly Dictionary<int, Aliquota> _aliquote = new();

    /// <summary>
    /// The root of the publication: the category or the article loaded by the Load*FromCat and
    /// LoadArticolo methods, a decaying entity when it no longer exists; null for the whole shop.
    /// </summary>
    public object? RootObject { get; set; }

    /// <summary>
    /// Tutti gli articoli esportabili (senza le varianti, che sono caricate con il loro articolo).
    /// </summary>
    public IAsyncCountableEnumerable<Articolo> LoadArticoliAsync(CancellationToken cancellationToken)
    {
        var aaa = scope.ListArticoliAsync(cancellationToken);
        return new AsyncCountableEnumerable<Articolo>(aaa.CountAsync, LoadAsync(aaa, cancellationToken));
    }

    /// <summary>
    /// Gli articoli esportabili della categoria, che diventa la radice: è caricata con il conteggio,
    /// prima degli articoli.
    /// </summary>
    public IAsyncCountableEnumerable<Articolo> LoadArticoliFromCatAsync(int catId, CancellationToken cancellationToken)
    {
        var aaa = scope.ListArticoliFromCatAsync(catId, cancellationToken);
        return new AsyncCountableEnumerable<Articolo>(async ct =>
        {
            await InitAsync(ct).ConfigureAwait(false);
            RootObject ??= _categorie.TryGetValue(catId, out var categoria) ? categoria : new DecayingCategoria(catId);
            return await aaa.CountAsync(ct).ConfigureAwait(false);
        }, LoadAsync(aaa, cancellationToken));
    }

    /// <summary>
    /// L'articolo (o l'articolo base di una variante), che diventa la radice se non ne è già
    /// impostata una; vuoto se non esiste o non è esportabile.
    /// </summary>
    public async ValueTask<IAsyncCountedEnumerable<Articolo>> LoadArticoloAsync(int artId, CancellationToken cancellationToken)
    {
        var aaa = await scope.GetArticoloAsync(artId, cancellationToken).ConfigureAwait(false);
        var articolo = aaa is null ? null : await LoadArticoloAsync(aaa, cancellationToken).ConfigureAwait(false);
        RootObject ??= articolo ?? (object)new DecayingArticolo(artId);

        return articolo is null
            ? AsyncCountedEnumerable.Empty<Articolo>()
            : new AsyncCountedEnumerable<Articolo>(1, new[] { articolo }.ToAsyncEnumerable());
    }

    private async IAsyncEnumerable<Articolo> LoadAsync(IAsyncEnumerable<EvoAaa> aaa, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        await foreach (var evoAaa in aaa.WithCancellation(cancellationToken).ConfigureAwait(false))
        {
            yield return await LoadArticoloAsync(evoAaa, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task<Articolo> LoadArticoloAsync(EvoAaa aaa, CancellationToken cancellationToken)
    {
        await InitAsync(cancellationToken).ConfigureAwait(false);
        var categoria = await GetCategoriaAsync(aaa.CatId, cancellationToken).ConfigureAwait(false);

        // The variants are read before the article is built and linked to it afterwards, since
        // each one points back to its article.
        var varianti = new List<Articolo>();
        var evoVarianti = await scope.ListArticoloVariantiAsync(aaa.Id, cancellationToken).ToListAsync(cancellationToken).ConfigureAwait(false);
        var articolo = await CreateArticoloAsync(aaa, categoria, null, varianti, cancellationToken).ConfigureAwait(false);

        foreach (var evoVariante in evoVarianti)
        {
            varianti.Add(await CreateArticoloAsync(evoVariante, categoria, articolo, [], cancellationToken).ConfigureAwait(false));
        }

        return articolo;
    }

    private async Task<Articolo> CreateArticoloAsync(EvoAaa aaa, Categoria categoria, Articolo? padre, IReadOnlyList<Articolo> varianti, CancellationToken cancellationToken)
    {
        var nome = new Localized<string>();
        var descrizione = new Localized<MarkupString>();
        await foreach (var des in scope.ListArticoloDesAsync(aaa.Id, cancellationToken).ConfigureAwait(false))
        {
            // A description whose language is unknown counts as Italian, unless there is an Italian
            // one already.
            IsoCode lingua = des.LinguaIso2 ?? IsoCode.Italian;
            if (des.Des.Length > 0)
                nome.AsWritable.TryAdd(lingua, des.Des);
            descrizione.AsWritable.TryAdd(lingua, new MarkupString(des.DesEstesa, des.IsHtml ? MarkupFormat.Html : MarkupFormat.PlainText));
        }

        var listini = new Dictionary<int, decimal>();
        await foreach (var listino in scope.ListArticoloListiniAsync(aaa.Id, cancellationToken).ConfigureAwait(false))
        {
            listini[listino.ListinoId] = listino.PrezzoListino;
        }

        return new Articolo(aaa.Id, categoria)
        {
            SnapshottedAt = _snapshottedAt,
            Nome = nome,
            Descrizione = descrizione,
            CodNumerico = aaa.CodN,
            CodAlfaNumerico = aaa.CodA,
            Giacenza = aaa.Giacenza,
            Impegnati = aaa.Impegnati,
            UnitàMisura = aaa.UnitàMisura,
            IsNuovo = aaa.Novità,
            Peso = aaa.Peso,
            ListiniPrezzo = listini,
            Immagini = imageLoader.GetForArticoloAsync(aaa.Id, cancellationToken).ToArray(),
            Aliquota = _aliquote.GetValueOrDefault(aaa.AliquotaId)!,
            ArticoloPadre = padre,
            Varianti = varianti,
            TipoVariante = aaa.TipoTaglia ?? string.Empty,
            NomeVariante = aaa.DesTaglia ?? string.Empty,
            Colore = aaa.DesColore,
        };
    }

    /// <summary>
    /// Reads the snapshot time, the VAT rates and the whole category tree, once.
    /// </summary>
    private Task InitAsync(CancellationToken cancellationToken) => _init ??= InitCoreAsync(cancellationToken);

    private async Task InitCoreAsync(CancellationToken cancellationToken)
    {
        _snapshottedAt = await scope.GetTransactionTimestampAsync(cancellationToken).ConfigureAwait(false);

        await foreach (var iva in scope.ListAliquoteAsync(cancellationToken).ConfigureAwait(false))
        {
            _aliquote[iva.Id] = new Aliquota(iva.Id, iva.Nome, iva.Valore) { SnapshottedAt = _snapshottedAt };
        }

        // Level by level from the roots, so each category finds its parent already built.
        List<EvoCat> livello = await scope.ListCategoriesAsync(null, cancellationToken).ToListAsync(cancellationToken).ConfigureAwait(false);
        while (livello.Count > 0)
        {
            var figli = new List<EvoCat>();
            foreach (var cat in livello)
            {
                // A category met twice (a loop in the tree) keeps its first place.
                if (_categorie.ContainsKey(cat.Id))
                    continue;

                var categoria = await CreateCategoriaAsync(cat.Id, cancellationToken).ConfigureAwait(false);
                categoria.Parent = _categorie.GetValueOrDefault(cat.IdPadre);
                _categorie[cat.Id] = categoria;
                figli.AddRange(await scope.ListCategoriesAsync(cat.Id, cancellationToken).ToListAsync(cancellationToken).ConfigureAwait(false));
            }

            livello = figli;
        }
    }

    /// <summary>
    /// A category out of the tree (its parent does not exist) is read on its own, as a root.
    /// </summary>
    private async ValueTask<Categoria> GetCategoriaAsync(int idCat, CancellationToken cancellationToken)
    {
        if (!_categorie.TryGetValue(idCat, out var categoria))
            _categorie[idCat] = categoria = await CreateCategoriaAsync(idCat, cancellationToken).ConfigureAwait(false);

        return categoria;
    }

    private async Task<Categoria> CreateCategoriaAsync(int idCat, CancellationToken cancellationToken)
    {
        var nome = new Localized<string>();
        var descrizione = new Localized<string>();
        await foreach (var des in scope.ListCategoriesLocAsync(idCat, cancellationToken).ConfigureAwait(false))
        {
            IsoCode lingua = des.LinguaIso2 ?? IsoCode.Italian;
            if (des.Nome.Length > 0)
                nome.AsWritable.TryAdd(lingua, des.Nome);
            if (des.Descrizione.Length > 0)
                descrizione.AsWritable.TryAdd(lingua, des.Descrizione);
        }

        return new Categoria(idCat)
        {
            SnapshottedAt = _snapshottedAt,
            Nome = nome,
            Descrizione = descrizione,
            Immagine = imageLoader.GetForCategoriaAsync(idCat, cancellationToken),
        };
    }

    /// <summary>
    /// Drops the loaded categories and VAT rates; the scope belongs to the caller.
    /// </summary>
    public void Dispose()
    {
        _categorie.Clear();
        _aliquote.Clear();
        _init = null;
    }
}
