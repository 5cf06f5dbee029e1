/*
 * Request packet under the $setc.req header; its payload is required, so a null one throws, and
 * Payload is exposed as non-nullable.
 */
using System;

namespace PelteVia.SeTC.Internals.IO;

public sealed class SetcReqPacket : SetcPayloadPacketBase
{
    public const string PacketHeader = "$setc.req";
		
    public SetcReqPacket(long transaction, SetcPayload reqPayload) : base(transaction, reqPayload)
    {
        if (reqPayload is null)
            throw new ArgumentNullException(nameof(reqPayload));
    }

    public new SetcPayload Payload => base.Payload!;
    public override string Header => PacketHeader;
}
