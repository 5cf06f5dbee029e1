/*
 * Turns one log property into a BinaryData entry, choosing the encoding from a one-character
 * prefix on the key. An '@' prefix forces JSON serialization even for numbers; a '$' prefix sends
 * any value to Capture, which mostly yields invariant text. The prefix is removed before storing,
 * so "@count" with 5 is stored under "count" as JSON 5. With no prefix, numbers and bools go to
 * Capture and everything else is serialized to JSON. When JsonContext is set, the type used is the
 * nearest base type that the context knows.
 */
namespace PelteVia.Extensions.Logging.Relational.Format;

using System;
using System.Text.Json;
using System.Text.Json.Serialization;

public sealed class RelationalLoggerSerializer : IRelationalLoggerSerializer
{
    public JsonSerializerContext? JsonContext { get; init; } = null;

    public void Serialize(IDictionary<string, BinaryData?> data, string propertyKey, object? propertyValue)
    {
        var quote = false;
        var verbatim = propertyKey.StartsWith('@');
        if (verbatim || (quote = propertyKey.StartsWith('$')))
        {
            propertyKey = propertyKey[1..];
        }

        switch (propertyValue)
        {
            case null:
                // Null is stored as an absent BinaryData value, not as the JSON null literal.
                data[propertyKey] = default;
                break;
            case { } when verbatim:
                SerializeStructural(data, propertyKey, propertyValue);
                break;
            case bool:
            case sbyte:
            case short:
            case int:
            case long:
            case byte:
            case ushort:
            case uint:
            case ulong:
            case float:
            case double:
            case decimal:
            case { } when quote:
                data[propertyKey] = Format.BinaryData.Capture(propertyValue);
                break;
            default:
                SerializeStructural(data, propertyKey, propertyValue);
                break;
        }
    }

    public JsonSerializerOptions JsonOptions { get; init; } = JsonSerializerOptions.Default;

    public static RelationalLoggerSerializer Default { get; } = new();

    private Type InferSerializationType(Type type)
    {
        // Walks up the base types until the context has type info for one; with no context or no
        // match, type becomes null and object is used.
        for (; type is not null && JsonContext?.GetTypeInfo(type) is null; type = type.BaseType!)
        {
        }
        return type ?? typeof(object);
    }

    private void SerializeStructural(IDictionary<string, BinaryData?> data, string propertyKey, object? propertyValue)
    {
        var nde = JsonContext switch
        {
            { } ctx => JsonSerializer.SerializeToNode(propertyValue, this.InferSerializationType(propertyValue!.GetType()), ctx),
            _ => JsonSerializer.SerializeToNode(propertyValue, propertyValue!.GetType(), this.JsonOptions),
        };

        // JsonOptions also decides whether the stored JSON is indented, through its WriteIndented
        // setting.
        data[propertyKey] = new Format.BinaryData(nde, this.JsonOptions);
    }
}
