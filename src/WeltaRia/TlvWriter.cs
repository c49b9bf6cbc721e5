/*
 * Frames a packet and writes it in one call: tag, length, two-byte type, version text, body and
 * ending marker, with numbers in big-endian order.
 */
namespace TlvLib.WeltaRia
{
    using System.IO;

    internal class TlvWriter
    {
        public static void Write(Stream stream, TvPacket packet, bool flush = true)
        {
            // The frame is built in memory first, so it reaches the stream through a single Write.
            var ms = new MemoryStream();
            byte[] buffer; // general buffer contains reinterpreted binary

            buffer = Configuration.EndianBitConverter.GetBytes(ProtocolConstant.Tag);
            WriteAllBytes(ms, buffer);

            // The length counts everything after the length field: 2 type bytes plus the 6 bytes
            // of "V2.0.0" make 8, then the body, then the 4-byte ending. A 4-byte heartbeat body
            // gives 16.
            int length = 8 + packet.Value.Length + 4;
            buffer = Configuration.EndianBitConverter.GetBytes(length);
            WriteAllBytes(ms, buffer);

            // The cast to short makes the type exactly two bytes, matching what
            // Helper.GetPacketType reads back.
            buffer = Configuration.EndianBitConverter.GetBytes((short)packet.Type);
            WriteAllBytes(ms, buffer);

            buffer = Configuration.TextEncoding.GetBytes(ProtocolConstant.Ver);
            WriteAllBytes(ms, buffer);

            WriteAllBytes(ms, packet.Value);

            buffer = Configuration.EndianBitConverter.GetBytes(ProtocolConstant.Ending);
            WriteAllBytes(ms, buffer);

            var data = ms.ToArray();
            stream.Write(data, 0, data.Length);
            if (flush)
            {
                stream.Flush();
            }
        }

        private static void WriteAllBytes(Stream stream, byte[] buffer)
        {
            stream.Write(buffer, 0, buffer.Length);
        }
    }
}
