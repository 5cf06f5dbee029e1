/*
 * Public record keyed by LinguaIso2 with Nome and Descrizione, both empty unless initialized.
 */
namespace ALVERO.CalvoVo.Data.Evo.Internals.Models;

public record EvoCatDes(string LinguaIso2)
{
    public string Nome { get; init; } = string.Empty;
    public string Descrizione { get; init; } = string.Empty;
}
