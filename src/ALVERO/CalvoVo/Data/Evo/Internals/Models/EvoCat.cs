/*
 * Minimal record keyed by Id whose IdPadre is 0 unless initialized.
 */
namespace ALVERO.CalvoVo.Data.Evo.Internals.Models;

internal record EvoCat(int Id)
{
    public int IdPadre { get; init; } = 0;
}
