/*
 * Immutable record keyed by Id, holding a Nome that defaults to empty and a decimal Valore.
 */
namespace ALVERO.CalvoVo.Data.Evo.Internals.Models;

internal record EvoAliquota(int Id)
{
    public string Nome { get; init; } = string.Empty;
    public decimal Valore { get; init; }
}
