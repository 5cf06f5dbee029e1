using ALVERO.CalvoVo.Model.Primitives;

namespace ALVERO.CalvoVo.Model;

/// <summary>
/// Contiene metodi d'estensione che aggiungono funzionalità a <see cref="BaseEntity"/> e derivati.
/// </summary>
public static class BaseEntityExtensions
{
    /// <summary>
    /// Restituisce il nome dell'entità "slugificato".
    /// </summary>
    /// <param name="entity">L'entità corrente su cui applicare l'estensione.</param>
    /// <param name="isoCodesPriority">
    /// Codici ISO per la precedenza nella restituzione del nome, se non è presente restituisce il primo.
    /// </param>
    public static Slug GetSlugName(this IBaseLocalizedEntity entity, char separator, params IsoCode[] isoCodesPriority) =>
        new(separator, entity.Nome.GetValueOrFallback(isoCodesPriority) ?? string.Empty);

    /// <summary>
    /// Restituisce il nome dell'entità "slugificato" usando il separatore predefinito.
    /// </summary>
    /// <remarks>
    /// Overload di <see cref="GetSlugName(IBaseLocalizedEntity, char, IsoCode[])"/>.
    /// </remarks>
    /// <param name="entity">L'entità corrente su cui applicare l'estensione.</param>
    /// <param name="isoCodesPriority">
    /// Codici ISO per la precedenza nella restituzione del nome, se non è presente restituisce il primo.
    /// </param>
    public static Slug GetSlugName(this IBaseLocalizedEntity entity, params IsoCode[] isoCodesPriority)
        => entity.GetSlugName('-', isoCodesPriority);

    /// <summary>
    /// Restituisce il nome dell'articolo nella prima lingua disponibile; se manca, il codice preferito.
    /// </summary>
    public static string GetEvoFullName(this IBaseArticolo articolo, IsoCode[] isoCodesPriority, bool preferAlfanumerico)
        => articolo.Nome.GetValueOrFallback(isoCodesPriority) is { Length: > 0 } nome
            ? nome
            : preferAlfanumerico ? articolo.CodAlfaNumerico : articolo.CodNumerico;
}
