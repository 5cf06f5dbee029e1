#pragma warning disable CS8981 // Permit new type names to begin with lower-case
using System.Text.Json.Serialization;

namespace ALVERO.CalvoVo.Model;
/// <summary>
/// Represents a fee on a WooCommerce order.
/// </summary>
/// <param name="Id">The unique identifier for the fee.</param>
public sealed record WooOrderFee([property: JsonInclude] int Id)
 {
 /// <summary>
 /// The name of the fee.
 /// </summary>
 [JsonInclude]
 public string? Name { get; init; }
 /// <summary>
 /// The tax class of the fee.
 /// </summary>
 [JsonInclude]
 public string? TaxClass { get; init; }
 /// <summary>
 /// The tax status of the fee.
 /// </summary>
 [JsonInclude]
 public WooTaxStatus? TaxStatus { get; init; }
 /// <summary>
 /// The total amount of the fee.
 /// </summary>
 [JsonInclude]
 public WooNumeric Total { get; init; }
 /// <summary>
 /// The total amount of tax on the fee.
 /// </summary>
 [JsonInclude]
 public WooNumeric TotalTax { get; init; }
 /// <summary>
 /// Additional metadata about the fee.
 /// </summary>
 [JsonInclude]
 public IList<WooMetaData>? MetaData { get; init; }
 /// <summary>
 /// The list of taxes associated with the fee.
 /// </summary>
 [JsonInclude]
 public IList<WooOrderTax>? Taxes { get; init; }
 }
#pragma warning restore CS8981 // Permit new type names to begin with lower-case
