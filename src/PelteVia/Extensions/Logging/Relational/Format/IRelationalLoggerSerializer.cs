/*
 * Writes one named log property into a key-to-BinaryData map, where the key it stores may differ
 * from the one given.
 */
namespace PelteVia.Extensions.Logging.Relational.Format;

public interface IRelationalLoggerSerializer
{
    void Serialize(IDictionary<string, BinaryData?> data, string propertyKey, object? propertyValue);
}
