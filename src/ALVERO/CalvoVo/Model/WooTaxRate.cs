using System.Text.Json.Serialization;
using ALVERO.CalvoVo.Model.Remote;

namespace ALVERO.CalvoVo.Model;

/// <summary>
/// Represents a tax rate in the WooCommerce system.
/// </summary>
/// <param name="Name">The tax rate name.</param>
/// <param name="Rate">The tax rate.</param>
public record WooTaxRate(string? Name, WooNumeric Rate) : BaseWooEntity, IRemoteAliquota
{
    /// <summary>
    /// Gets the tax rate name.
    /// </summary>
    [JsonInclude]
    public string? Name { get; init; } = Name;

    /// <summary>
    /// Gets the tax rate.
    /// </summary>
    [JsonInclude]
    public WooNumeric Rate { get; init; } = Rate;

    /// <summary>
    /// Gets a collection containing the cities that are applicable for the tax rate.
    /// </summary>
    [JsonInclude]
    public ICollection<string>? Cities { get; private init; }

    /// <summary>
    /// Gets a collection containing the postcodes that are applicable for the tax rate.
    /// </summary>
    [JsonInclude]
    public ICollection<string>? Postcodes { get; private init; }

    /// <summary>
    /// Gets a value indicating whether the tax rate is compounded.
    /// </summary>
    [JsonInclude]
    public bool? Compound { get; init; }

    /// <summary>
    /// Gets a value indicating whether the tax rate is applied to shipping amount or not.
    /// </summary>
    [JsonInclude]
    public bool? Shipping { get; init; }

    /// <summary>
    /// Gets the tax rate order, by ordering multiple tax rates.
    /// </summary>
    [JsonInclude]
    public int? Order { get; init; }

    /// <summary>
    /// Gets the tax rate priority.
    /// </summary>
    [JsonInclude]
    public int? Priority { get; init; }

    /// <summary>
    /// Gets the tax class for the tax rate.
    /// </summary>
    [JsonInclude]
    public string? Class { get; init; }

    /// <summary>
    /// Gets the country for which a tax rate is applicable.
    /// </summary>
    [JsonInclude]
    public string? Country { get; init; }

    /// <summary>
    /// Gets the state for which a tax rate is applicable.
    /// </summary>
    [JsonInclude]
    public string? State { get; init; }

    /// <summary>
    /// Kept so the record prints through the base type's ToString instead of a regenerated one.
    /// </summary>
    public override string ToString() => base.ToString();
}
