/*
 * Immutable records for order refunds, shipping lines and tax lines, filled by System.Text.Json
 * through JsonInclude; shipping lines nest their own tax records, and both shipping and tax lines
 * carry meta data.
 */
using ALVERO.CalvoVo.Model.Remote;

using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ALVERO.CalvoVo.Model;

public sealed record WooOrderRefund([property: JsonInclude] int Id)
{
   [JsonInclude]
   public string Reason { get; init; }

   [JsonInclude]
   public WooNumeric Total { get; init; }
}

public sealed record WooOrderShipping([property: JsonInclude] int Id)
{
   [JsonInclude]
   public string MethodTitle { get; init; }

   [JsonInclude]
   public string MethodId { get; init; }

   [JsonInclude]
   public WooNumeric Total { get; init; }

   [JsonInclude]
   public WooNumeric TotalTax { get; init; }

   /// <summary>
   /// Each shipping line holds its own list of the WooOrderTax records defined below.
   /// </summary>
   [JsonInclude]
   public IList<WooOrderTax> Taxes { get; init; }

   [JsonInclude]
   public IList<WooMetaData> MetaData { get; init; }
}

public sealed record WooOrderTax([property: JsonInclude] int Id)
{
   [JsonInclude]
   public bool Compound { get; init; }

   [JsonInclude]
   public string Label { get; init; }

   [JsonInclude]
   public string RateCode { get; init; }

   /// <summary>
   /// RateId is nullable, so a tax line without a rate deserializes with null instead of zero.
   /// </summary>
   [JsonInclude]
   public int? RateId { get; init; }

   [JsonInclude]
   public WooNumeric ShippingTaxTotal { get; init; }

   [JsonInclude]
   public WooNumeric TaxTotal { get; init; }

   [JsonInclude]
   public IList<WooMetaData> MetaData { get; init; }
}
