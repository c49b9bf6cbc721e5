/*
 * Contract for recognizing a RawPacket and converting it into a parsed object, with a settable log
 * sink.
 */
using System;
using TlvLib.WeltaRia.Packet;

namespace TlvLib.PacketParsers
{
    public interface IPacketParser
    {
        Action<string> Logger { set; }

        bool CanParse(RawPacket packet);
        object Parse(RawPacket packet);
    }
}
