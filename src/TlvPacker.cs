/*
 * Serializes a RawPacket into the frame PacketReader parses: a 2-byte flag whose top bit is 0 for
 * a request and 1 for a response, a 2-byte id, a 4-byte length, then the payload.
 */
using System.IO;
using MiscUtil.IO;

namespace TlvLib
{
    public class TlvPacker
    {
        public byte[] Pack(RawPacket packet)
        {
            MemoryStream bytes = new MemoryStream(128);
            EndianBinaryWriter bw = new EndianBinaryWriter(Config.EndianBitConverter, bytes);

            //MSB = 0  Request; 1  Response
            //0bXXXXXXXXXXXXXXX
            short requestOrResponse = (short) ((packet.IsRequest ? 0 : 1) << 15);
            bw.Write(requestOrResponse);
            bw.Write(packet.MessageId);
            // The conditional has type int, so 4 bytes are written, and a null payload goes out as
            // length 0. A heartbeat (id 1004, no payload) therefore packs to 8 bytes.
            bw.Write(packet.Payload == null ? 0 : packet.Payload.Length);
            if(packet.Payload != null)
            {
                bw.Write(packet.Payload);
            }

            return bytes.ToArray();
        }
    }
}
