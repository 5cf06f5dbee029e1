/*
 * Pairs a record and optional agent with a success flag, which it converts to implicitly as bool.
 */
namespace PelteVia.Data.Serialization;

public readonly record struct DbSerializationEventArgs(
    bool    Successful,
    DbSerializedRecord  Record,
    IDbSerializationAgent?  Agent   = null)
{
    public static implicit operator bool(DbSerializationEventArgs e)
        => e.Successful;
}
