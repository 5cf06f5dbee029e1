/*
 * Tags how BinaryData bytes are decoded; Utf8Json is numbered apart from the rest.
 */
namespace PelteVia.Extensions.Logging.Relational.Format;

public enum BinaryDataKind
{
    Binary,
    Utf8Text,
    Int64,
    Double,

    Utf8Json = 100
}
