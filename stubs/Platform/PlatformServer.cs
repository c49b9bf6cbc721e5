// Stand-in for the data-submission platform that TlvLib.WeltaRia.Facade registers with.
// Frames, big-endian: uint tag 0x55AA66BB, int length (8 + value + 4), short type,
// "V2.0.0", the value, uint end 0x88AA99BB; text is UTF-8 padded with spaces.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TlvLib.Stubs {
    public class PlatformServer : IDisposable {
        private const short Registration = 1, DataReport = 3, HeartBeat = 5, TimeSync = 7, UnRegister = 99;
        private readonly string _accessCode;
        private readonly TcpListener _listener;
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private int _heartBeats;

        // Every line that the platform prints, in the order it received the frames.
        public BlockingCollection<string> Received { get; } = new BlockingCollection<string>();
        public Action<string> Log { get; set; } = Console.WriteLine;

        public PlatformServer(int port, string accessCode) {
            _accessCode = accessCode;
            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public void Start() {
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public void CloseConnections() {
            lock (_clients) {
                _clients.ForEach(c => c.Close());
                _clients.Clear();
            }
        }

        public void Dispose() {
            _listener.Stop();
            CloseConnections();
        }

        private void Record(string line) {
            Received.Add(line);
            Log(line);
        }

        private void Accept() {
            try {
                while (true) {
                    var client = _listener.AcceptTcpClient();
                    lock (_clients) _clients.Add(client);
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            } catch (Exception ex) when (ex is SocketException || ex is InvalidOperationException) {
                // listener stopped
            }
        }

        private void Serve(TcpClient client) {
            try {
                var stream = client.GetStream();
                while (true) {
                    var header = ReadExactly(stream, 8);
                    var frame = ReadExactly(stream, BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(4)));
                    var type = BinaryPrimitives.ReadInt16BigEndian(frame);
                    var value = frame.AsSpan(8, frame.Length - 12).ToArray();
                    Handle(stream, type, value);
                }
            } catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException) {
                Record("connection closed");
            } finally {
                client.Close();
            }
        }

        private void Handle(Stream stream, short type, byte[] value) {
            switch (type) {
                case Registration:
                    var code = Text(value, 0, 32);
                    var ok = code == _accessCode;
                    Record(string.Format("registration {0}: {1}", code, ok ? "accepted, next stage 127.0.0.1:" + Port : "refused"));
                    var reply = new MemoryStream();
                    Write(reply, Padded(code, 32));
                    Write(reply, Short(ok ? 1 : 3));
                    Write(reply, Padded(ok ? "127.0.0.1" : "", 48));
                    Write(reply, Int(ok ? Port : 0));
                    Write(reply, Short(ok ? 0 : 4)); // fail reason: unknown access code
                    Send(stream, Registration, reply.ToArray());
                    break;
                case DataReport:
                    var sn = BinaryPrimitives.ReadUInt32BigEndian(value.AsSpan(32));
                    Record(string.Format("data report SN={0} KKBH={1} CDBH={2} FXBH={3} SBBH={4} plate={5} time={6}",
                        sn, Text(value, 36, 18), Text(value, 54, 2), Text(value, 56, 10), Text(value, 66, 18),
                        Text(value, 84, 18), Text(value, 180, 24)));
                    var result = new MemoryStream();
                    Write(result, Int(unchecked((int)sn)));
                    Write(result, Short(1));
                    Send(stream, DataReport, result.ToArray());
                    break;
                case TimeSync:
                    var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                    Record("time sync, replied " + now);
                    Send(stream, TimeSync, Encoding.UTF8.GetBytes(now));
                    break;
                case HeartBeat:
                    Record("heartbeat " + Interlocked.Increment(ref _heartBeats));
                    break;
                case UnRegister:
                    Record("unregister");
                    break;
                default:
                    Record("frame of type " + type);
                    break;
            }
        }

        private static void Send(Stream stream, short type, byte[] value) {
            var frame = new MemoryStream();
            Write(frame, Int(unchecked((int)0x55AA66BB)));
            Write(frame, Int(8 + value.Length + 4));
            Write(frame, Short(type));
            Write(frame, Encoding.UTF8.GetBytes("V2.0.0"));
            Write(frame, value);
            Write(frame, Int(unchecked((int)0x88AA99BB)));
            lock (stream) {
                stream.Write(frame.ToArray());
            }
        }

        private static string Text(byte[] value, int offset, int length) {
            return Encoding.UTF8.GetString(value, offset, length).TrimEnd(' ', '\0');
        }

        private static byte[] Padded(string text, int length) {
            var b = Encoding.UTF8.GetBytes(text.PadRight(length));
            Array.Resize(ref b, length);
            return b;
        }

        private static byte[] Short(int v) {
            var b = new byte[2];
            BinaryPrimitives.WriteInt16BigEndian(b, (short)v);
            return b;
        }

        private static byte[] Int(int v) {
            var b = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(b, v);
            return b;
        }

        private static void Write(Stream s, byte[] b) {
            s.Write(b, 0, b.Length);
        }

        private static byte[] ReadExactly(Stream stream, int count) {
            var buffer = new byte[count];
            stream.ReadExactly(buffer, 0, count);
            return buffer;
        }
    }
}
