using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using ALVERO.CalvoVo.Model.Primitives;
using ALVERO.CalvoVo.Model.Remote;
using static ALVERO.CalvoVo.Model.Primitives.IsoCode;

namespace ALVERO.CalvoVo.Model;

/// <summary>
/// Rappresenta un articolo base o una sua variante.
/// </summary>
public sealed record Articolo(int Id, Categoria Categoria) : BaseLocalizedEntity(Id), IArticolo, IVarianteArticolo
{
    /// <summary>
    /// The constructor argument is copied into this field so the explicit property below stands in
    /// for the generated one; object initializers and with-expressions replace it through the init
    /// accessor.
    /// </summary>
    private readonly Categoria _categoria = Categoria;

    public new Categoria Categoria
    {
        get => _categoria;
        init => _categoria = value;
    }
    
    /// <summary>
    /// Unlike the local data, the mapping can be set after construction, and equality and hashing
    /// go to the base record rather than including it.
    /// </summary>
    public IMappedRemoteArticolo? Mapping { get; set; }
    
    // DATI LOCALI // 
    
    private readonly string _codNumerico;
    /// <inheritdoc />
    public string CodNumerico
    {
        get => _codNumerico;
        init => _codNumerico = value;
    }

    private readonly string _codAlfaNumerico;
    /// <inheritdoc />
    public string CodAlfaNumerico
    {
        get => _codAlfaNumerico;
        init => _codAlfaNumerico = value;
    }

    private readonly Localized<MarkupString> _descrizione = new();
    /// <inheritdoc />
    public new Localized<MarkupString> Descrizione
    {
        get => _descrizione;
        init => _descrizione = value;
    }

    private readonly decimal _giacenza;
    /// <inheritdoc />
    public decimal Giacenza
    {
        get => _giacenza;
        init => _giacenza = value;
    }

    private readonly decimal _impegnati;
    /// <inheritdoc />
    public decimal Impegnati
    {
        get => _impegnati;
        init => _impegnati = value;
    }

    private readonly string _unitaMisura = string.Empty;
    /// <inheritdoc />
    public string UnitàMisura
    {
        get => _unitaMisura;
        init => _unitaMisura = value;
    }

    private readonly bool _isNuovo;
    /// <inheritdoc />
    public bool IsNuovo
    {
        get => _isNuovo;
        init => _isNuovo = value;
    }
    
    private readonly decimal _peso;
    /// <inheritdoc />
    public decimal Peso
    {
        get => _peso;
        init => _peso = value;
    }
    
    private readonly IReadOnlyDictionary<int, decimal> _listiniPrezzo = ImmutableDictionary<int, decimal>.Empty;
    /// <inheritdoc />
    public IReadOnlyDictionary<int, decimal> ListiniPrezzo
    {
        get => _listiniPrezzo;
        init => _listiniPrezzo = value;
    }
    
    private readonly IReadOnlyCollection<EvoImageFile> _immagini = [];
    /// <inheritdoc />
    public IReadOnlyCollection<EvoImageFile> Immagini
    {
        get => _immagini;
        init => _immagini = value;
    }

    private readonly Aliquota _aliquota;
    /// <inheritdoc />
    public Aliquota Aliquota
    {
        get => _aliquota;
        init => _aliquota = value;
    }

    IAliquota IBaseArticolo.Aliquota => Aliquota;

    ICategoria IBaseArticolo.Categoria => Categoria;

    ILocalized<MarkupString> IBaseArticolo.Descrizione => Descrizione;
    
    // FINE DATI LOCALI // 

    private readonly Articolo? _articoloPadre;
    /// <summary>
    ///     Se l'articolo è una variante, riferimento all'articolo base.
    /// </summary>
    public Articolo? ArticoloPadre
    {
        get => _articoloPadre;
        init => _articoloPadre = value;
    }

    private readonly IReadOnlyList<Articolo> _varianti = [];
    /// <summary>
    ///     Se l'articolo ha varianti (o è una variante che ne ha a sua volta), alternative applicabili a questo articolo.
    /// </summary>
    public IReadOnlyList<Articolo> Varianti
    {
        get => _varianti;
        init => _varianti = value;
    }

    /// <summary>
    /// Defaults to empty. The IBaseArticolo.TipoVariante projection treats empty the same as null
    /// and falls back to the variants.
    /// </summary>
    private readonly string _tipoVariante = string.Empty;
    /// <summary>
    ///     Se l'articolo è una variante, il tipo di variante.
    ///     <para>
    ///     Può essere <c>null</c>: non è obbligatorio.<br />
    ///     Nel caso l'articolo possieda delle varianti, il valore è ignorato; usare <see cref="IVarianteArticolo.GetNomeVarianteTipizzato"/> qualora si voglia ottenere un nome tipizzato univoco specifico per la variante referenziata.<br />
    ///     Per ottenere una (unica?) stringa del tipo distinta utilizzabile in proprietà di gruppo, vedi <see cref="IBaseArticolo.TipoVariante"/>.
    ///     </para>
    /// </summary>
    public string TipoVariante
    {
        get => _tipoVariante;
        init => _tipoVariante = value;
    }
    
    private readonly string _nomeVariante = string.Empty;
    /// <summary>
    ///     Se l'articolo è una variante, la nomenclatura semplificata di questa variante rispetto al Nome (bilocalizzato; taglia M, XL, ...).<br />
    ///     La dicitura viene utilizzata da <see cref="IVarianteArticolo.GetNomeVarianteTipizzato"/>.
    /// </summary>
    public string NomeVariante
    {
        get => _nomeVariante;
        init => _nomeVariante = value;
    }
    
    /// <summary>
    /// No default, so it stays null unless set; HasColori counts only non-null values.
    /// </summary>
    private readonly string _colore;
    /// <summary>
    ///     Se l'articolo è una variante, il colore referenziato da questa variante (/ se ogni articolo è monocolore).<br />
    ///     Per ottenere una (unica?) stringa del tipo distinta utilizzabile in proprietà di gruppo, vedi <see cref="IBaseArticolo.TipoVariante"/>.
    /// </summary>
    public string Colore
    {
        get => _colore;
        init => _colore = value;
    }
    
    string? IArticolo.Taglia => NomeVariante;

    public bool Scorporo { get; init; }
    public string? ISBN { get; init; }
    public string? CodMatricola { get; init; }
    public string? CodFisc { get; init; }
    public int? CollectionId { get; init; }
    public string? Formula { get; init; }

    // Implementazione IArticolo.
    IReadOnlyList<IVarianteArticolo> IArticolo.Varianti => Varianti; // cast
    /// <summary>
    /// False when there are no variants. A variant whose Colore is an empty string still counts,
    /// since only null is excluded.
    /// </summary>
    bool IArticolo.HasColori => Varianti.Any(v => v.Colore != null);
    
    // Implementazioni IVarianteArticolo.
    IArticolo IVarianteArticolo.ArticoloPadre => ArticoloPadre ?? this;
    
    /// <summary>
    /// With no own type, the distinct types of the variants decide, compared case-sensitively. For
    /// example, "Taglia","Taglia" gives "Taglia"; "Taglia","Colore" gives null; no variants gives
    /// null.
    /// </summary>
    string? IBaseArticolo.TipoVariante => string.IsNullOrEmpty(TipoVariante) ? Varianti.Select(v => v.TipoVariante).Distinct().ToArray() switch {
        [var unique] => unique,
        _ => null
    } : TipoVariante;

    /// <inheritdoc />
    public override string ToCompactString() => $"{(NomeVariante?.Length > 0 ? "Variante" : GetType().Name)} #{Id}";

    /// <inheritdoc />
    public string ToString(bool fullName)
    {
        // Embedded quotes are backslash-escaped, so the name Maglia "Top" becomes "Maglia
        // \"Top\"".
        string Quote(string nome) => '"' + nome.Replace("\"", @"\""") + '"';

        var name = Nome.ToString();
        var sname = NomeVariante;
        
        // For a variant this gives "Maglia" / "M", otherwise just "Maglia".
        sname = sname?.Length > 0 ? $"{Quote(name)} / {Quote(sname)}" : Quote(name);

        // The full form adds the compact label and the category path without its own metadata. The
        // short form keeps only the Id, as in [42] "Maglia".
        return GetStringWithData(fullName ? $"[{ToCompactString()}] {Categoria.ToString(false)} / {sname}" : $"[{Id}] {sname}");
    }

    /// <inheritdoc />
    public override string ToString() => ToString(true);

    /// <inheritdoc />
    public override int GetHashCode() => base.GetHashCode();

    /// <inheritdoc />
    public bool Equals(Articolo? other) => base.Equals(other);
}
