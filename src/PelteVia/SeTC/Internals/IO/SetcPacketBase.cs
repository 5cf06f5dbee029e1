/*
 * Base classes for wire packets: each carries a transaction id and a header string. ToString
 * prints them as header:transaction, and the payload subclass appends the payload in angle
 * brackets, as in $setc.req:7 <...>. The internal constructors keep subclassing inside this
 * assembly.
 */
using System.ComponentModel;

namespace PelteVia.SeTC.Internals.IO;

[EditorBrowsable(EditorBrowsableState.Advanced)]
public abstract class SetcPacketBase
{
    internal SetcPacketBase(long transaction)
    {
        Transaction = transaction;
    }
    
    public long Transaction { get; set; }
    public abstract string Header { get; }
    public override string ToString() => $"{Header}:{Transaction}";
}

[EditorBrowsable(EditorBrowsableState.Advanced)]
public abstract class SetcPayloadPacketBase : SetcPacketBase
{
    internal SetcPayloadPacketBase(long transaction, SetcPayload? payload) : base(transaction)
    {
        Payload = payload;
    }

    public SetcPayload? Payload { get; }
    public override string ToString() => Payload is not null ? $"{base.ToString()} <{Payload}>" : base.ToString();
}
