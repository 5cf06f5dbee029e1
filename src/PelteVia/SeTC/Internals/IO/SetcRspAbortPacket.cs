/*
 * Packet with no payload that answers a request transaction under the $setc.abort header.
 */
namespace PelteVia.SeTC.Internals.IO;

public sealed class SetcRspAbortPacket : SetcPacketBase
{
    public const string PacketHeader = "$setc.abort";

    public SetcRspAbortPacket(long reqTransaction) : base(reqTransaction)
    {
    }

    public override string Header => PacketHeader;
}
