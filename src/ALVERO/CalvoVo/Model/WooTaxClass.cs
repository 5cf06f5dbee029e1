using System.Text.Json.Serialization;

namespace ALVERO.CalvoVo.Model;

/// <summary>
/// Represents a tax class in the WooCommerce system.
/// </summary>
/// <param name="Name">The tax class name.</param>
public record WooTaxClass([property: JsonInclude] string Name)
{
    /// <summary>
    /// Filled only by deserialization because the setter is private; a record built from the
    /// constructor leaves it unset.
    /// </summary>
    [JsonInclude]
    [JsonPropertyName("_links")]
    public WooEntityLinks Links { get; private init; }

    /// <summary>
    /// Gets the tax class slug.
    /// </summary>
    [JsonInclude]
    public string? Slug { get; private init; }
}
