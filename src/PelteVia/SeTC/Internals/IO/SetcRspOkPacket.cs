/*
 * Success reply under $setc.ok that carries the response payload for the given request
 * transaction.
 */
namespace PelteVia.SeTC.Internals.IO;

public sealed class SetcRspOkPacket : SetcPayloadPacketBase
{
    public const string PacketHeader = "$setc.ok";
        
    public SetcRspOkPacket(long reqTransaction, SetcPayload rspPayload) : base(reqTransaction, rspPayload)
    {}
    
    public override string Header => PacketHeader;
}
