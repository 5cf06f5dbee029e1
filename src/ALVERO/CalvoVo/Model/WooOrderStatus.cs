/*
 * Eight order states, numbered 0 (Pending) to 7 (Trash) and converted through
 * WooEnumJsonConverter.
 */
using System.Text.Json.Serialization;
using ALVERO.CalvoVo.Model.Internals;

namespace ALVERO.CalvoVo.Model;

[JsonConverter(typeof(WooEnumJsonConverter<WooOrderStatus>))]
public enum WooOrderStatus
{
    Pending,
    Processing,
    OnHold,
    Completed,
    Cancelled,
    Refunded,
    Failed,
    Trash
}
