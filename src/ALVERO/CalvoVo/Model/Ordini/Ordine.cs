/*
 * Combines a remote order with its billing party and holds the order header: lines, currency,
 * payment, shipping and totals. RemoteId is read from RawOrder on every access, while Reference is
 * copied once at construction. ToString prefers the raw order's own text.
 */
using System;
using System.Collections.Generic;
using EntityString = ALVERO.CalvoVo.Model.Primitives.EntityString;
using IsoCode = ALVERO.CalvoVo.Model.Primitives.IsoCode;
using IRemoteEntity = ALVERO.CalvoVo.Model.Remote.IRemoteEntity;
using IRemoteOrdine = ALVERO.CalvoVo.Model.Remote.IRemoteOrdine;


namespace ALVERO.CalvoVo.Model.Ordini;

public record Ordine(IRemoteOrdine RawOrder, IAnagraficaOrdine AnagraficaFatturazione) : IOrdine
{
    /// <summary>
    /// Passed by reference to EntityString.Get in ToString, so that call can write to it across
    /// calls.
    /// </summary>
    private EntityString _entityString;

    /// <summary>
    /// Il dato grezzo sorgente, con tutte le informazioni non coinvolte direttamente nell'Integrazione, ma accessorie
    /// dell'entità <see cref="RemoteEntity">remota</see>.
    /// <para>
    /// Tali informazioni potrebbero essere necessarie per effettuare eventuali query subordinate al resolving
    /// dell'Id remota.
    /// </para>
    /// </summary>
    public IRemoteOrdine RawOrder { get; init; } = RawOrder;

    public IAnagraficaOrdine AnagraficaFatturazione { get; init; } = AnagraficaFatturazione;

    /// <summary>
    /// Follows RawOrder, so a with-expression that replaces RawOrder changes RemoteId, but
    /// Reference keeps the value copied from the constructor argument.
    /// </summary>
    object? IRemoteEntity.RemoteId => RawOrder.RemoteId;

    public string? Reference { get; init; } = RawOrder.Reference;

    public IAnagraficaOrdine? AnagraficaSpedizione { get; init; }

    public IList<IRigaOrdine> Righe { get; set; } = new List<IRigaOrdine>();

    /// <summary>
    /// Anything assigned to Righe must also implement IReadOnlyList, as the default List does, or
    /// this cast throws InvalidCastException.
    /// </summary>
    IReadOnlyList<IRigaOrdine> IOrdine.Righe => (IReadOnlyList<IRigaOrdine>)Righe;

    public DateTime DataInserimento { get; init; } = DateTime.MinValue;

    public DateTime DataModifica { get; init; } = DateTime.MinValue;


    /// <summary>
    /// Defaults to EUR through the explicit string-to-IsoCode conversion.
    /// </summary>
    public IsoCode Valuta { get; set; } = (IsoCode)"EUR";


    public string? MetodoPagamento { get; set; }


    public string? CodMetodoPagamento { get; set; }


    public string? RifPagamento { get; set; }


    public string? MetodoSpedizione { get; set; }


    public string? CodMetodoSpedizione { get; set; }


    public string? RifSpedizione { get; init; }


    public string? Nota { get; init; }


    public decimal? Totale { get; set; }


    public decimal? TotaleImponibile { get; init; }


    public decimal? TotaleImposta { get; set; }


    public decimal? ScontoPerImponibile { get; set; }


    public decimal? ScontoPerImposta { get; set; }


    public decimal? ImponibileSpedizione { get; set; }

    public decimal? ImpostaSpedizione { get; set; }

    /// <summary>
    /// The EntityString fallback runs only when RawOrder.ToString() returns null.
    /// </summary>
    public override string ToString() => RawOrder.ToString() ?? EntityString.Get(RawOrder, ref _entityString, null, null, null, null).ToString();
}
