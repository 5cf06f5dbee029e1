/*
 * Party details of an order. IOrdine uses this type for both its billing and shipping parties.
 * Every field, the country IsoCode included, may be null.
 */
using ALVERO.CalvoVo.Model.Primitives;

namespace ALVERO.CalvoVo.Model.Ordini;

public interface IAnagraficaOrdine
{
    #region Properties

    string? Denominazione { get; }
    string? Indirizzo { get; }

    string? Cap { get; }
    string? Città { get; }
    string? Prov { get; }
    IsoCode? Nazione { get; }
    string? PIva { get; }
    string? CodFisc { get; }

    string? Email { get; }
    string? Telefono { get; }
    #endregion
}
