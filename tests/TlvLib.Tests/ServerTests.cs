/*
 * Tests the TCP Server end to end by connecting a Camera stub over loopback and checking what the
 * server delivers and logs. Each test instance picks its own port and starts a server whose log
 * lines and received plates feed two blocking collections. Helpers then poll those collections
 * with a 20-second limit. The tests cover plate delivery and acknowledgement, heartbeat exchange,
 * recovery after bad frames, and reporting an occupied port.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using TlvLib.Packets;
using TlvLib.Stubs;
using Xunit;

namespace TlvLib.Tests {
    public class ServerTests {
        static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);
        readonly BlockingCollection<string> _lines = new BlockingCollection<string>();
        readonly BlockingCollection<LicensePlateInfo> _plates = new BlockingCollection<LicensePlateInfo>();
        readonly int _port = FreePort();

        /// <summary>
        /// Binding to port 0 lets the OS choose a free port, which is read back and released.
        /// Another process can still take it before the server binds it.
        /// </summary>
        static int FreePort() {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        Server StartServer() {
            var server = new Server(_port) { UiLogger = _lines.Add };
            // Every packet from every connection is cast to LicensePlateInfo, so the handler
            // assumes plates are the only packets raised.
            server.NewConnectionEstablished += h => h.NewPacketReceived += (s, e) => _plates.Add((LicensePlateInfo)e.Packet);
            server.Start();
            return server;
        }

        string WaitForLine(string text) {
            return WaitFor(_lines, text);
        }

        /// <summary>
        /// Lines that don't contain the text are taken and dropped, so a later wait cannot see
        /// them. Each TryTake waits at most 500 ms, so the deadline is checked at least twice a
        /// second.
        /// </summary>
        internal static string WaitFor(BlockingCollection<string> lines, string text) {
            var deadline = DateTime.Now + Timeout;
            while (DateTime.Now < deadline) {
                if (lines.TryTake(out var line, 500) && line.Contains(text)) return line;
            }
            throw new TimeoutException("nothing holding " + text);
        }

        LicensePlateInfo NextPlate() {
            Assert.True(_plates.TryTake(out var lpi, Timeout), "no plate arrived");
            return lpi;
        }

        [Fact]
        public void PlatesArriveAndAreAcked() {
            var server = StartServer();
            using var camera = new Camera("127.0.0.1", _port);
            var image = new byte[] { 1, 2, 3 };
            camera.SendStatus();
            camera.SendPlate("川A12345", 88, 60, "1-a", new[] { image });
            camera.SendPlate("京B6789", 50, 60, "2-b", new[] { image, image });

            var first = NextPlate();
            var second = NextPlate();
            Assert.Equal(("川A12345", 88, true), (first.PlateNo, first.Speed, first.IsViolation));
            Assert.Equal(("京B6789", 50, false), (second.PlateNo, second.Speed, second.IsViolation));
            Assert.Equal(image, first.Images.Single().ImageBuffer);
            Assert.Equal(2, second.Images.Length);

            // Exactly three frames are read: the one with id 1007, which is not a response, and
            // the two acks, which are picked out by response flag and id 1000.
            var frames = Enumerable.Range(0, 3).Select(_ => camera.ReadFrame()).ToList();
            Assert.Equal(1007, frames[0].MessageId);
            Assert.False(frames[0].IsResponse);
            var acks = frames.Where(f => f.IsResponse && f.MessageId == 1000).Select(Camera.Describe);
            Assert.Equal(new[] { "ack 1000, packet id 1-a", "ack 1000, packet id 2-b" }, acks);
            server.Stop();
        }

        [Fact]
        public void HeartbeatReachesTheCamera() {
            var server = StartServer();
            using var camera = new Camera("127.0.0.1", _port);
            var deadline = DateTime.Now.AddSeconds(15);

            // Frames are skipped until id 1004 arrives, but the deadline is only checked between
            // frames, so a blocked ReadFrame is not cut short here.
            while (camera.ReadFrame().MessageId != 1004) {
                Assert.True(DateTime.Now < deadline, "no heartbeat within 15 s");
            }
            camera.SendFrame(1004, new byte[0]); // a frame with no payload, as a heartbeat answered
            // A plate delivered after the heartbeat reply shows the connection is still in use.
            camera.SendPlate("川A22222", 40, 60, "after", new[] { new byte[] { 9 } });
            Assert.Equal("川A22222", NextPlate().PlateNo);
            server.Stop();
        }

        [Fact]
        public void BadFramesAreReported() {
            var server = StartServer();
            using var camera = new Camera("127.0.0.1", _port);

            // The empty image buffer must produce the exception log line, and the unknown id 1234
            // must produce the discard line. The final plate arriving proves the connection
            // survives both.
            camera.SendPlate("川A00000", 40, 60, "bad", new[] { new byte[0] });
            WaitForLine("处理数据包时发生异常");
            camera.SendFrame(1234, new byte[] { 1 });
            WaitForLine("该数据包被丢弃");
            camera.SendPlate("川A11111", 40, 60, "good", new[] { new byte[] { 9 } });

            Assert.Equal("川A11111", NextPlate().PlateNo);
            server.Stop();
        }

        [Fact]
        public void PortInUseIsReported() {
            // Holding the port on every interface makes the server's own listen fail. StartServer
            // still returns, and the failure shows up only as a log line.
            var blocker = new TcpListener(IPAddress.Any, _port);
            blocker.Start();
            try {
                var server = StartServer();
                WaitForLine("监听端口发生异常");
                server.Stop();
            } finally {
                blocker.Stop();
            }
        }
    }
}
