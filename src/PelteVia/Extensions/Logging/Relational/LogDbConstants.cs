/*
 * Holds the key "$jex"; because it begins with '$', the serializer strips that prefix and stores
 * the value through Capture.
 */
namespace PelteVia.Extensions.Logging.Relational;

internal class LogDbConstants
{
    public const string JexArgument = "$jex";
}
