/*
 * Four product kinds, from Simple (0) to Variable (3), converted through WooEnumJsonConverter.
 */
using System.Text.Json.Serialization;
using ALVERO.CalvoVo.Model.Internals;

namespace ALVERO.CalvoVo.Model;

[JsonConverter(typeof(WooEnumJsonConverter<WooProductType>))]
public enum WooProductType
{
    Simple,
    Grouped,
    External,
    Variable,
}
