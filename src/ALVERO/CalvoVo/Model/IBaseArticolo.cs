/*
 * Read-only view of a local article. It holds numeric and alphanumeric codes, a localized name and
 * MarkupString description, its category, and a price map keyed by int. It also holds an aliquota,
 * stock and committed quantities, unit, new flag, weight, images, optional variant type and its
 * remote mapping.
 */
using ALVERO.CalvoVo.Model.Primitives;
using ALVERO.CalvoVo.Model.Remote;
using ALVERO.CalvoVo.Shops;

namespace ALVERO.CalvoVo.Model;

public interface IBaseArticolo : IBaseLocalizedEntity
{
    #region Properties

    IMappedRemoteArticolo Mapping { get; }

    string CodNumerico { get; }
    string CodAlfaNumerico { get; }
    ILocalized<MarkupString> Descrizione { get; }
    ICategoria Categoria { get; }

    IReadOnlyDictionary<int, decimal> ListiniPrezzo { get; }
    IAliquota Aliquota { get; }

    decimal Giacenza { get; }
    decimal Impegnati { get; }

    string UnitàMisura { get; }

    bool IsNuovo { get; }
    decimal Peso { get; }

    IReadOnlyCollection<EvoImageFile> Immagini { get; }

    string? TipoVariante { get; }
    #endregion
    #region Methods

    /// <summary>
    /// Overload whose fullPath flag defaults to true.
    /// </summary>
    string ToString(bool fullPath = true);
    #endregion
}
