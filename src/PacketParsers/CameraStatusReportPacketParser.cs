/*
 * Parses a camera status report payload into a CameraStatus by reading fixed-width fields in
 * order: a 32-byte station id, an 8-byte direction code, the camera id, the IPv4 address, and the
 * detection method and state code as single bytes. Integers use the shared byte order from Config.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using MiscUtil.Conversion;
using MiscUtil.IO;
using TlvLib.Packets;

namespace TlvLib.PacketParsers {
    public class CameraStatusReportPacketParser : PacketParserBase {
        public override bool CanParse(RawPacket packet) {
            return packet.MessageId == PacketType.CameraStatusReport;
        }

        public override object Parse(RawPacket packet) {
            // Null and zero-length payloads are rejected before any bytes are read.
            if (packet.Payload == null) {
                throw new ArgumentNullException("PayLoad");
            }

            if (packet.Payload.Length == 0) {
                throw new ArgumentException("Paylod长度为0");
            }

            using (var stream = new MemoryStream(packet.Payload))
            using (var reader = new EndianBinaryReader(Config.EndianBitConverter, stream)) {
                var stationIdBuffer = reader.ReadBytes(32);
                // Text fields are zero-padded, so only the bytes before the first zero are
                // decoded; for example "S1" followed by 30 zero bytes yields "S1".
                var index = CountNonZero(stationIdBuffer);
                var stationId = AsciiEncoding.GetString(stationIdBuffer, 0, index);
                var codeBuffer = reader.ReadBytes(8);
                index = CountNonZero(codeBuffer);
                var directionCode = AsciiEncoding.GetString(codeBuffer, 0, index);
                var cameraId = reader.ReadInt32();
                var rawIp = reader.ReadInt32();
                // The cast to uint keeps a value with its top bit set, such as 0xC0A8010A,
                // positive when it is widened to long; a negative long would make the IPAddress
                // constructor throw.
                var ip = new IPAddress((uint)rawIp).ToString();

                // Both are read as one byte each and widened to int in CameraStatus.
                var detectMethod = reader.ReadByte();
                var stateCode = reader.ReadByte();
                return new CameraStatus {
                                            CameraId = cameraId,
                                            DetectMethod = detectMethod,
                                            DirectionNo = directionCode,
                                            Ip = ip,
                                            StateCode = stateCode,
                                            StationId = stationId,
                                        };
            }
        }
    }
}
