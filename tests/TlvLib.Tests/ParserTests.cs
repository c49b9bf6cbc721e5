/*
 * Builds camera payloads byte by byte and checks that the parsers read each field back. It also
 * checks that TlvPacker and LpiReplyPacker lay out their bytes as expected, that PacketIdKeeper
 * flags a repeated packet, and that a parsed plate record survives a protobuf round trip. The
 * PlateReport builder is shared by three tests, each of which parses a fresh payload.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;
using ProtoBuf;
using TlvLib.PacketParsers;
using TlvLib.Packets;
using Xunit;

namespace TlvLib.Tests {
    public class ParserTests {
        /// <summary>
        /// Both times carry milliseconds and differ from each other, so a dropped or swapped time
        /// field shows up. Red is the red-light start and the video begin; Shot is the image
        /// capture and the video end.
        /// </summary>
        static readonly DateTime Red = new DateTime(2026, 12, 10, 8, 30, 15, 250);
        static readonly DateTime Shot = new DateTime(2026, 12, 10, 8, 30, 16, 500);

        // Big-endian writes, laid out as JOBS.md gives the camera frames.
        class Bytes {
            public readonly MemoryStream Stream = new MemoryStream();

            public Bytes Raw(byte[] b) { Stream.Write(b, 0, b.Length); return this; }
            /// <summary>
            /// ASCII turns any non-ASCII character into '?', which is why the plate goes through
            /// Field with ready GB2312 bytes.
            /// </summary>
            public Bytes Text(string s, int size) { return Field(Encoding.ASCII.GetBytes(s), size); }
            /// <summary>
            /// Array.Resize pads with zeros or cuts to size. It only replaces the local reference,
            /// so the caller's array stays as it was.
            /// </summary>
            public Bytes Field(byte[] s, int size) { Array.Resize(ref s, size); return Raw(s); }
            public Bytes Byte(byte v) { Stream.WriteByte(v); return this; }
            public Bytes Short(short v) { var b = new byte[2]; BinaryPrimitives.WriteInt16BigEndian(b, v); return Raw(b); }
            public Bytes Int(int v) { var b = new byte[4]; BinaryPrimitives.WriteInt32BigEndian(b, v); return Raw(b); }
            /// <summary>
            /// Fourteen bytes: year, month, day, hour, minute, second and millisecond, each a
            /// big-endian short.
            /// </summary>
            public Bytes Time(DateTime t) {
                foreach (var v in new[] { t.Year, t.Month, t.Day, t.Hour, t.Minute, t.Second, t.Millisecond }) Short((short)v);
                return this;
            }
        }

        /// <summary>
        /// The fields come in this order: monitor id 32, direction 8, camera and road numbers,
        /// plate 16, the plate box x, y, w and h, confidence, three shorts, the detect-method and
        /// violation bytes, red-light time, violation type 32, speed, limit and packet id 64. That
        /// fixed part is 210 bytes, so the image count short sits at offset 210 and the first image
        /// at 212. After the images comes one byte with the video count.
        /// </summary>
        static RawPacket PlateReport(int imageLength, byte videoCount) {
            var b = new Bytes().Text("M001", 32).Text("J01", 8).Int(3).Int(2).Field(Convert.FromHexString("B4A8413132333435"), 16) // 川A12345 in GB2312
                .Int(10).Int(20).Int(120).Int(40).Int(95).Short(1).Short(2).Short(0).Byte(1).Byte(1)
                .Time(Red).Text("speeding", 32).Int(88).Int(60).Text("PID-42", 64)
                .Short(1).Time(Shot).Int(imageLength).Raw(new byte[imageLength]).Byte(videoCount);
            // Each video holds a begin time, an end time, a 5-byte format text, a length of 3 and
            // three data bytes.
            for (var i = 0; i < videoCount; i++) {
                b.Time(Red).Time(Shot).Text("mp4", 5).Int(3).Raw(new byte[] { 7, 8, 9 });
            }
            return new RawPacket { MessageId = 1000, Payload = b.Stream.ToArray() };
        }

        [Fact]
        public void PlateReportGivesEveryField() {
            var parser = new PacketParser();
            var packet = PlateReport(4, 1);
            Assert.True(parser.CanParse(packet));

            var lpi = (LicensePlateInfo)parser.Parse(packet);

            Assert.Equal("M001", lpi.MonitorId);
            Assert.Equal("J01", lpi.Direction);
            Assert.Equal(3, lpi.CameraNo);
            Assert.Equal(2, lpi.RoadNo);
            Assert.Equal("川A12345", lpi.PlateNo);
            Assert.Equal(new[] { 10, 20, 120, 40 }, new[] { lpi.PlatePosition.x, lpi.PlatePosition.y, lpi.PlatePosition.w, lpi.PlatePosition.h });
            Assert.Equal(95, lpi.Confidence);
            Assert.Equal(1, lpi.PlateColor);
            Assert.Equal(2, lpi.CarType);
            Assert.Equal(1, lpi.DetectMethod);
            Assert.True(lpi.IsViolation);
            Assert.Equal(Red, lpi.RedLightBeginTime);
            Assert.Equal("speeding", lpi.ViolationType);
            Assert.Equal(88, lpi.Speed);
            Assert.Equal(60, lpi.SpeedLimit);
            Assert.Equal("PID-42", lpi.PacketId);
            // Assert.Single also fails unless exactly one image was read.
            Assert.Equal(Shot, Assert.Single(lpi.Images).CaptureTime);
            Assert.Equal(new byte[4], lpi.Images[0].ImageBuffer);
            var video = Assert.Single(lpi.Videos);
            Assert.Equal((Red, Shot, "mp4"), (video.Begin, video.End, video.Format));
            Assert.Equal(new byte[] { 7, 8, 9 }, video.Data);
        }

        [Fact]
        public void MalformedPlateReportsAreRefused() {
            var parser = new PacketParser();
            // A zero-length image, and a video count of 11 even with all eleven videos written out
            // in full, must each throw FormatException rather than give a record.
            Assert.Throws<FormatException>(() => parser.Parse(PlateReport(0, 0)));
            Assert.Throws<FormatException>(() => parser.Parse(PlateReport(4, 11)));
        }

        [Fact]
        public void CameraStatusGivesEveryField() {
            var payload = new Bytes().Text("ST01", 32).Text("J09", 8).Int(7)
                .Raw(new byte[] { 10, 1, 168, 192 }).Byte(2).Byte(3).Stream.ToArray();
            var parser = new CameraStatusReportPacketParser();
            var packet = new RawPacket { MessageId = 1003, Payload = payload };
            Assert.True(parser.CanParse(packet));

            var status = (CameraStatus)parser.Parse(packet);

            Assert.Equal("ST01", status.StationId);
            Assert.Equal("J09", status.DirectionNo);
            Assert.Equal(7, status.CameraId);
            Assert.Equal("192.168.1.10", status.Ip);
            Assert.Equal(2, status.DetectMethod);
            Assert.Equal(3, status.StateCode);
        }

        [Fact]
        public void TlvPackerWritesHeaderThenPayload() {
            var packer = new TlvPacker();
            // The header is a flags short whose first byte is 0x80 on a response and 0 on a
            // request, then the message id (1007 is 0x03EF, 1000 is 0x03E8), then the payload
            // length as a big-endian int, then the payload.
            var request = packer.Pack(new RawPacket { IsRequest = true, MessageId = 1007, Payload = new byte[] { 5, 6 } });
            var response = packer.Pack(new RawPacket { IsRequest = false, MessageId = 1000, Payload = new byte[] { 9 } });

            Assert.Equal(new byte[] { 0x00, 0x00, 0x03, 0xEF, 0, 0, 0, 2, 5, 6 }, request);
            Assert.Equal(new byte[] { 0x80, 0x00, 0x03, 0xE8, 0, 0, 0, 1, 9 }, response);
        }

        [Fact]
        public void AckHoldsThePacketIdIn64Bytes() {
            // The packet id is written as ASCII and zero-filled to 64 bytes, the same size as the
            // packet id field in PlateReport; Camera.Describe trims those zeros when it prints an
            // ack.
            var ack = new LpiReplyPacker().Pack("PID-42");

            Assert.Equal(64, ack.Length);
            Assert.Equal("PID-42", Encoding.ASCII.GetString(ack, 0, 6));
            Assert.All(ack[6..], b => Assert.Equal(0, b));
        }

        [Fact]
        public void SamePacketIsSeenAsDuplicate() {
            var lpi = new LicensePlateInfo { MonitorId = "M-dup", PacketId = "P1" };

            // The first sighting is new, the same monitor and packet id again counts as a
            // duplicate, and a different packet id from that monitor does not. No other test here
            // uses this monitor id.
            Assert.False(PacketIdKeeper.IsDuplicated(lpi));
            Assert.True(PacketIdKeeper.IsDuplicated(new LicensePlateInfo { MonitorId = "M-dup", PacketId = "P1" }));
            Assert.False(PacketIdKeeper.IsDuplicated(new LicensePlateInfo { MonitorId = "M-dup", PacketId = "P2" }));
        }

        [Fact]
        public void PlateInfoRoundTripsThroughProtobuf() {
            var lpi = (LicensePlateInfo)new PacketParser().Parse(PlateReport(4, 1));
            var ms = new MemoryStream();

            // Assert.Equivalent compares public members deeply, so the image and video lists and
            // their bytes must come back equal, not just the top-level fields.
            Serializer.Serialize(ms, lpi);
            ms.Position = 0;
            var copy = Serializer.Deserialize<LicensePlateInfo>(ms);

            Assert.Equivalent(lpi, copy, strict: true);
        }
    }
}
