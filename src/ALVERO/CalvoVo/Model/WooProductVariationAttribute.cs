/*
 * Holds one name/option pair that selects a variation, such as Name "Color" with Option "Red",
 * which ToString shows as "Color: Red".
 */
using System.Text.Json.Serialization;

namespace ALVERO.CalvoVo.Model;

public record WooProductVariationAttribute : IWooProductAttributeBase
{
    /// <summary>
    /// Both values can be changed through public setters, and record equality compares them, which
    /// is how WooProductVariation.Compare matches attribute lists.
    /// </summary>
    private string? _name;
    private string? _option;

    public WooProductVariationAttribute(string Name, string Option)
    {
        _name = Name;
        _option = Option;
    }

    [JsonInclude]
    public string? Name
    {
        get => _name;
        set => _name = value;
    }

    [JsonInclude]
    public string? Option
    {
        get => _option;
        set => _option = value;
    }

    public override string ToString() => $"{Name}: {Option}";

    public void Deconstruct(out string? Name, out string? Option)
    {
        Name = this.Name;
        Option = this.Option;
    }
}
