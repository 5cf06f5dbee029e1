/*
 * Order line with Cod, Nome and Quantità, plus amounts at unit, subtotal and total level. Each
 * level has an Imponibile, an Imposta and a plain value.
 */
using ALVERO.CalvoVo.Model.Remote;

namespace ALVERO.CalvoVo.Model.Ordini;

public interface IRigaOrdine
{
    #region Properties

    /// <summary>
    /// Null when the line has no mapped aliquota.
    /// </summary>
    IMappedRemoteAliquota? Aliquota { get; }

    IMappedRemoteArticolo? Articolo { get; }

    string Cod { get; }
    string Nome { get; }
    decimal Quantità { get; }
    /// <summary>
    /// The only amount that is not nullable.
    /// </summary>
    decimal ImponibileUnitario { get; }
    decimal? ImpostaUnitaria { get; }
    decimal? Unitario { get; }

    decimal? ImponibileSubtotale { get; }
    decimal? ImpostaSubtotale { get; }
    decimal? Subtotale { get; }

    decimal? ImponibileTotale { get; }
    decimal? ImpostaTotale { get; }
    decimal? Totale { get; }
    #endregion
}
