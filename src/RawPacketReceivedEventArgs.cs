/*
 * Event data that carries one RawPacket, set once in the constructor and exposed read-only through
 * Packet.
 */
namespace TlvLib
{
    using System;

    public class RawPacketReceivedEventArgs : System.EventArgs
    {
        private readonly RawPacket _packet;

        public RawPacketReceivedEventArgs(RawPacket packet)
        {
            _packet = packet;
        }

        public RawPacket Packet { get { return _packet; } }
    }
}
