/*
 * Two media kinds, Image (0) and File (1), converted to and from JSON by WooEnumJsonConverter.
 */
using System.Text.Json.Serialization;

namespace ALVERO.CalvoVo.Model.Internals;

[JsonConverter(typeof(WooEnumJsonConverter<WpMediaType>))]
public enum WpMediaType
{
    Image,
    File,
}
