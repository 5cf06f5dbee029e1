/*
 * Media status values passed through WooEnumJsonConverter; because Inherit is -1 and Publish is 0,
 * Future through Draft become 1 to 4.
 */
using System.Text.Json.Serialization;

namespace ALVERO.CalvoVo.Model.Internals;

[JsonConverter(typeof(WooEnumJsonConverter<WpMediaStatus>))]
public enum WpMediaStatus
{
    Inherit = -1,
    Publish = 0,
    Future,
    Private,
    Pending,
    Draft
}
