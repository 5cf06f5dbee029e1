/*
 * Tax status values Taxable, Shipping and None, converted by WooEnumJsonConverter.
 */
using System.Text.Json.Serialization;
using ALVERO.CalvoVo.Model.Internals;

namespace ALVERO.CalvoVo.Model;

[JsonConverter(typeof(WooEnumJsonConverter<WooTaxStatus>))]
public enum WooTaxStatus
{
    Taxable,
    Shipping,
    None,
}
