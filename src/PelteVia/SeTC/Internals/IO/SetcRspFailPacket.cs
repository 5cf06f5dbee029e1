/*
 * Failure reply under $setc.fail: the error is wrapped in a payload with convention ex, and
 * Payload reads it back typed, or null when no error was sent.
 */
namespace PelteVia.SeTC.Internals.IO;

public sealed class SetcRspFailPacket : SetcPayloadPacketBase
{
    public const string PacketHeader = "$setc.fail";
        
    public SetcRspFailPacket(long reqTransaction, SetcRemoteError? serializedEx) : base(reqTransaction, serializedEx?.ToSetcPayload("ex"))
    {}
    
    public new SetcPayload<SetcRemoteError>? Payload => base.Payload?.As<SetcRemoteError>();
    
    public override string Header => PacketHeader;
}
