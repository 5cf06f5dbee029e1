/*
 * Three stock states, Instock (0), OutOfStock (1) and OnBackorder (2), converted by
 * WooEnumJsonConverter.
 */
using System.Text.Json.Serialization;
using ALVERO.CalvoVo.Model.Internals;

namespace ALVERO.CalvoVo.Model;

[JsonConverter(typeof(WooEnumJsonConverter<WooProductStockStatus>))]
public enum WooProductStockStatus
{
    Instock,
    OutOfStock,
    OnBackorder,
}
