namespace ALVERO.CalvoVo.Model;

/// <summary>
/// A product tag of the shop: sent by name, read back with its id and slug.
/// </summary>
public record WooTag(string? Name) : BaseWooEntity
{
    public string? Slug { get; init; }
}
