/*
 * Full order view built on IRemoteOrdine. It holds two parties, insert and modify dates, payment
 * and shipping methods with codes and references, currency, note, line items and totals.
 */
using ALVERO.CalvoVo.Model.Primitives;
using ALVERO.CalvoVo.Model.Remote;

namespace ALVERO.CalvoVo.Model.Ordini;

public interface IOrdine : IRemoteOrdine
{
    #region Properties

    IAnagraficaOrdine AnagraficaFatturazione { get; }
    IAnagraficaOrdine AnagraficaSpedizione { get; }

    DateTime DataInserimento { get; }

    DateTime DataModifica { get; }

    string? MetodoPagamento { get; }
    string? CodMetodoPagamento { get; }
    string? RifPagamento { get; }

    string? MetodoSpedizione { get; }
    string? CodMetodoSpedizione { get; }
    string? RifSpedizione { get; }

    /// <summary>
    /// Valuta is the only IsoCode in the order that cannot be null.
    /// </summary>
    IsoCode Valuta { get; }

    string? Nota { get; }

    IReadOnlyList<IRigaOrdine> Righe { get; }
    /// <summary>
    /// The totals are nullable, so an amount the shop did not supply stays distinct from zero.
    /// </summary>
    decimal? Totale { get; }

    decimal? TotaleImposta { get; }
    decimal? TotaleImponibile { get; }
    
    decimal? ScontoPerImponibile { get; }
    decimal? ScontoPerImposta { get; }

    decimal? ImponibileSpedizione { get; }
    decimal? ImpostaSpedizione { get; }
    #endregion
}
