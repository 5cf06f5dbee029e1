/*
 * Converts enum values to and from JSON strings. Reading strips dashes and parses
 * case-insensitively against member names, so "add-on" matches AddOn. A JSON null gives the enum's
 * default, and any other token throws JsonException. Writing passes the member name through the
 * kebab-case naming policy.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

using ALVERO.CalvoVo.Net.Http.Internals;

namespace ALVERO.CalvoVo.Model.Internals;

internal sealed class WooEnumJsonConverter<TEnum> : JsonConverter<TEnum>
    where TEnum : struct, Enum
{
    /// <inheritdoc />
    public override TEnum Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => reader.TokenType switch
        {
            // The value expected to be found here is a kebab-case value, so "add-on"
            JsonTokenType.String => Enum.Parse<TEnum>(reader.GetString()!.Replace("-", ""), true),
            JsonTokenType.Null   => default,
            _                    => throw new JsonException()
        };

    /// <inheritdoc />
    public override void Write(Utf8JsonWriter writer, TEnum value, JsonSerializerOptions options)
        => writer.WriteStringValue(WooJsonNamingPolicy.KebabCase.ConvertName(value.ToString("G")));
}
