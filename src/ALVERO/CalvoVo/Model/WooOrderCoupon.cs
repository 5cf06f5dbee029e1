/*
 * An order coupon read from JSON, carrying its discount amounts and its own metadata entries.
 */
using System.Text.Json.Serialization;

namespace ALVERO.CalvoVo.Model
{
  public sealed record WooOrderCoupon(int Id, string Code)
  {
    [JsonInclude]
    public int Id { get; init; } = Id;

    [JsonInclude]
    public string Code { get; init; } = Code;

    [JsonInclude]
    public WooNumeric Discount { get; init; }

    [JsonInclude]
    public WooNumeric DiscountTax { get; init; }

    /// <summary>
    /// Stays null unless set or deserialized.
    /// </summary>
    [JsonInclude]
    public IList<WooMetaData> MetaData { get; init; } = null!;
  }
}
