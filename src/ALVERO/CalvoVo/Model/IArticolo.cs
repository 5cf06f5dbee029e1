using ALVERO.CalvoVo.Model.Remote;

namespace ALVERO.CalvoVo.Model;

/// <summary>
///     Rappresenta un articolo base di Evo.
/// </summary>
/// <remarks>
///     Implementa <see cref="ICloneable"/>. Un singleton ha tutti i campi readonly - resta valido per una sola corrispondenza Evo.<br />
///     Ogniqualvolta un campo sia stato aggiornato in Evo, va sostituito il singleton con uno nuovo ottenuto tramite <see cref="ICloneable.Clone"/>; i cast check dovrebbero esser sufficienti allo scopo.
/// </remarks>
public interface IArticolo : IBaseArticolo
{
    /// <inheritdoc cref="IBaseArticolo.ImageUrls" />
    IReadOnlyCollection<EvoImageFile> Immagini { get; }

    /// <summary>
    ///     Varianti applicabili a questo articolo.
    /// </summary>
    new IReadOnlyList<IVarianteArticolo> Varianti { get; }
    
    /// <summary>
    ///     Se l'articolo ha varianti di colore.
    /// </summary>
    bool HasColori => Varianti.Any(v => v.Colore != null);

    /// <summary>
    /// The article's own size and colour, when it is one of a model's variants.
    /// </summary>
    string? Taglia { get; }
    string? Colore { get; }

    /// <summary>
    /// ERP data that ALVERO's queries do not read: left unset unless a loader fills them.
    /// </summary>
    bool Scorporo { get; }
    string? ISBN { get; }
    string? CodMatricola { get; }
    string? CodFisc { get; }
    int? CollectionId { get; }
    string? Formula { get; }
}
