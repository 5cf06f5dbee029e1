/*
 * Immutable record pairing a ListinoId with a decimal PrezzoListino, compared by value.
 */
namespace ALVERO.CalvoVo.Data.Evo.Internals.Models;

internal record EvoAaaListino(int ListinoId)
{
    public decimal PrezzoListino { get; init; }
}
