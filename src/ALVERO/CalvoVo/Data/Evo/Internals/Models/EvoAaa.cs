/*
 * Immutable record keyed by Id, carrying codes, decimal quantities, category and aliquota ids, and
 * optional size, colour and parent fields; equality compares every property.
 */
namespace ALVERO.CalvoVo.Data.Evo.Internals.Models;

internal record EvoAaa(int Id)
{
    public string CodA { get; init; } = string.Empty;
    public string CodN { get; init; } = string.Empty;
    public int CatId { get; init; }
    public bool Novità { get; init; }
    public decimal Peso { get; init; }
    public decimal Giacenza { get; init; }
    public decimal Impegnati { get; init; }
    public string UnitàMisura { get; init; } = string.Empty;
    public string Marca { get; init; } = string.Empty;
    public int AliquotaId { get; init; }
    /// <summary>
    /// These three strings have no initializer, so they stay null unless set.
    /// </summary>
    public string DesTaglia { get; init; }
    public string TipoTaglia { get; init; }
    public string DesColore { get; init; }
    public int? IdPadre { get; init; }
}
