/*
 * Record keyed by LinguaIso2 with an IsHtml flag; Des and DesEstesa default to empty.
 */
namespace ALVERO.CalvoVo.Data.Evo.Internals.Models;

internal record EvoAaaLoc(string LinguaIso2)
{
    public string Des { get; init; } = string.Empty;
    public string DesEstesa { get; init; } = string.Empty;
    public bool IsHtml { get; init; }
}
