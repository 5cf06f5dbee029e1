/*
 * Lets a serializer resolve the type for a convention, with an optional transaction ID.
 */
namespace PelteVia.SeTC.Internals;

public interface ISetcSerializationContext
{
    Type? ResolveType(long? localTransaction, string convention);
}
