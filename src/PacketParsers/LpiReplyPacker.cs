/*
 * Packs a packet id string into a fixed 64-byte ASCII buffer, truncating ids longer than 64
 * characters and leaving the rest zero-filled.
 */
using System;
using System.Text;
using MiscUtil.Conversion;
using MiscUtil.IO;
using TlvLib.Packets;

namespace TlvLib.PacketParsers {
    public class LpiReplyPacker : IPacketPacker {
        public byte[] Pack(object packet) {
            // The argument must be a string; any other type throws InvalidCastException.
            var id = (string)packet;

            var buffer = new byte[64];
            var count = Math.Min(id.Length, buffer.Length);
            Encoding.ASCII.GetBytes(id, 0, count, buffer, 0);

            return buffer;
        }
    }
}
