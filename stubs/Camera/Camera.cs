// Stand-in for a road-traffic camera: it connects to a TlvLib Server and writes the camera's
// frames byte for byte (header: short flags, short message id, int payload length; big-endian).
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace TlvLib.Stubs {
    public class Camera : IDisposable {
        public const string MonitorId = "CAM-STUB-01";
        private static readonly Encoding Gb2312;
        private readonly TcpClient _client;
        private readonly NetworkStream _stream;

        static Camera() {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            Gb2312 = Encoding.GetEncoding("GB2312");
        }

        public Camera(string host, int port) {
            _client = new TcpClient(host, port) { ReceiveTimeout = 30000 };
            _stream = _client.GetStream();
        }

        // The same plate at the same place of a run gives the same id, as a camera resends a report.
        public static string PacketId(string plate, int place) {
            return place + "-" + Convert.ToHexString(Gb2312.GetBytes(plate));
        }

        public void SendFrame(short messageId, byte[] payload) {
            var frame = new byte[8 + payload.Length];
            BinaryPrimitives.WriteInt16BigEndian(frame.AsSpan(2), messageId);
            BinaryPrimitives.WriteInt32BigEndian(frame.AsSpan(4), payload.Length);
            payload.CopyTo(frame, 8);
            _stream.Write(frame, 0, frame.Length);
        }

        // Camera status report (1003): station, direction, camera id, ip, detect method, state.
        public void SendStatus() {
            var ip = ((IPEndPoint)_client.Client.LocalEndPoint).Address.MapToIPv4().GetAddressBytes();
            Array.Reverse(ip); // the server reads this int as the value of new IPAddress(long)
            var w = new FieldWriter();
            w.Text("ST01", 32).Text("J01", 8).Int(1).Bytes(ip).Byte(1).Byte(0);
            SendFrame(1003, w.ToArray());
        }

        // Plate report (1000), as PacketParser reads it; no video.
        public void SendPlate(string plate, int speed, int limit, string packetId, IList<byte[]> images) {
            var now = DateTime.Now;
            var w = new FieldWriter();
            w.Text(MonitorId, 32).Text("J01", 8).Int(1).Int(1).Bytes(Gb2312.GetBytes(plate), 16)
                .Int(100).Int(200).Int(120).Int(40).Int(90)
                .Short(1).Short(1).Short(0).Byte(1).Byte((byte)(speed > limit ? 1 : 0))
                .Time(now).Text(speed > limit ? "speeding" : "", 32).Int(speed).Int(limit).Text(packetId, 64)
                .Short((short)images.Count);
            foreach (var image in images) {
                w.Time(now).Int(image.Length).Bytes(image);
            }
            w.Byte(0);
            SendFrame(1000, w.ToArray());
        }

        // One frame from the server: its response flag, message id and payload.
        public (bool IsResponse, short MessageId, byte[] Payload) ReadFrame() {
            var header = ReadExactly(8);
            var payload = ReadExactly(BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(4)));
            return ((header[0] & 0x80) != 0, BinaryPrimitives.ReadInt16BigEndian(header.AsSpan(2)), payload);
        }

        // What a frame from the server says, as one line.
        public static string Describe((bool IsResponse, short MessageId, byte[] Payload) frame) {
            var p = frame.Payload;
            if (frame.IsResponse && frame.MessageId == 1000) {
                return "ack 1000, packet id " + Encoding.ASCII.GetString(p).TrimEnd('\0');
            }
            if (frame.MessageId == 1007 && p.Length >= 14) {
                var f = new short[7];
                for (var i = 0; i < 7; i++) f[i] = BinaryPrimitives.ReadInt16BigEndian(p.AsSpan(2 * i));
                return string.Format("time sync 1007, {0:D4}-{1:D2}-{2:D2} {3:D2}:{4:D2}:{5:D2}.{6:D3}", f[0], f[1], f[2], f[3], f[4], f[5], f[6]);
            }
            if (frame.MessageId == 1004) {
                return "heartbeat 1004";
            }
            return string.Format("frame {0}, {1} bytes", frame.MessageId, p.Length);
        }

        private byte[] ReadExactly(int count) {
            var buffer = new byte[count];
            _stream.ReadExactly(buffer, 0, count);
            return buffer;
        }

        public void Dispose() {
            _client.Close();
        }

        private class FieldWriter {
            private readonly MemoryStream _ms = new MemoryStream();

            public FieldWriter Bytes(byte[] value, int size = -1) {
                var field = new byte[size < 0 ? value.Length : size];
                Array.Copy(value, field, Math.Min(value.Length, field.Length));
                _ms.Write(field, 0, field.Length);
                return this;
            }

            public FieldWriter Text(string value, int size) {
                return Bytes(Encoding.ASCII.GetBytes(value), size);
            }

            public FieldWriter Byte(byte value) {
                _ms.WriteByte(value);
                return this;
            }

            public FieldWriter Short(short value) {
                var b = new byte[2];
                BinaryPrimitives.WriteInt16BigEndian(b, value);
                return Bytes(b);
            }

            public FieldWriter Int(int value) {
                var b = new byte[4];
                BinaryPrimitives.WriteInt32BigEndian(b, value);
                return Bytes(b);
            }

            public FieldWriter Time(DateTime t) {
                foreach (var v in new[] { t.Year, t.Month, t.Day, t.Hour, t.Minute, t.Second, t.Millisecond }) {
                    Short((short)v);
                }
                return this;
            }

            public byte[] ToArray() {
                return _ms.ToArray();
            }
        }
    }
}
