using System;
using IMappedRemoteAliquota = ALVERO.CalvoVo.Model.Remote.IMappedRemoteAliquota;
using IMappedRemoteArticolo = ALVERO.CalvoVo.Model.Remote.IMappedRemoteArticolo;

namespace ALVERO.CalvoVo.Model.Ordini;

/// <summary>
/// Aliquota is required on every line, while Articolo may stay null for a line that maps to no
/// item.
/// </summary>
public record RigaOrdine(IMappedRemoteAliquota Aliquota, IMappedRemoteArticolo? Articolo = null) : IRigaOrdine
{
    public IMappedRemoteAliquota Aliquota { get; init; } = Aliquota;

    public IMappedRemoteArticolo? Articolo { get; init; } = Articolo;


    public string? Cod { get; init; }


    public string Nome { get; init; } = String.Empty;


    /// <summary>
    /// Defaults to one unit, so a line built without a quantity still counts once.
    /// </summary>
    public decimal Quantità { get; init; } = 1M;


    /// <summary>
    /// Il valore imponibile dell'articolo.
    /// </summary>
    public decimal ImponibileUnitario { get; init; }


    /// <summary>
    /// Il valore <em>comprendente</em> dell'<see cref="Aliquota">aliquota</see> applicata all'articolo.
    /// </summary>
    public decimal? ImpostaUnitaria { get; init; }


    /// <summary>
    /// The nullable amounts keep a missing value apart from zero; only ImponibileUnitario is always
    /// present, and it defaults to 0.
    /// </summary>
    public decimal? Unitario { get; init; }

    /// <summary>
    /// L'imponibile del prodotto (<see cref="ImponibileUnitario">unitario</see> * <see cref="Quantità">quantità</see>).
    /// </summary>
    public decimal? ImponibileSubtotale { get; init; }

    /// <summary>
    /// Il valore <em>comprendente</em> dell'<see cref="Aliquota">aliquota</see> applicata al prodotto (
    /// <see cref="ImpostaUnitaria">unitario</see> * <see cref="Quantità">quantità</see>).
    /// </summary>
    public decimal? ImpostaSubtotale { get; init; }


    public decimal? Subtotale { get; init; }


    public decimal? ImponibileTotale { get; init; }


    public decimal? ImpostaTotale { get; init; }


    public decimal? Totale { get; init; }
}
