/*
 * Holds the details of a party on an order: only the denomination is required when constructing
 * it, and every address, tax and contact field is optional and set through init accessors.
 */
using ALVERO.CalvoVo.Model.Primitives;

namespace ALVERO.CalvoVo.Model.Ordini;

public record AnagraficaOrdine(String Denominazione) : IAnagraficaOrdine
{
    public string? Indirizzo { get; init; }
    public string? Cap { get; init; }
    public string? Città { get; init; }
    public string? Prov { get; init; }
    public IsoCode? Nazione { get; init; }
    public string? PIva { get; init; }
    public string? CodFisc { get; init; }
    public string? Email { get; init; }
    public string? Telefono { get; init; }
}
