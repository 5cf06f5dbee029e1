/*
 * Product publication states, from Publish (0) to Trash (4), converted by WooEnumJsonConverter.
 */
using System.Text.Json.Serialization;
using ALVERO.CalvoVo.Model.Internals;

namespace ALVERO.CalvoVo.Model;

[JsonConverter(typeof(WooEnumJsonConverter<WooProductStatus>))]
public enum WooProductStatus
{
    Publish,
    Private,
    Pending,
    Draft,
    Trash
}
