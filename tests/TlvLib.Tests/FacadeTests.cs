/*
 * Runs a Facade against a PlatformServer listening on a free loopback port, with one platform per
 * test because xunit builds a new instance for each test. The facade's events are pushed as short
 * names into _events, and the platform's Received lines show what reached it, so a test waits on
 * either queue in turn. Dispose stops the last facade before the platform goes away. Three tests
 * skip the network and check parts directly: SendHandler against a stream that fails,
 * RegistrationUnpacker on hand-built bytes, and CarInfo serial numbers read from sn.log in a fresh
 * load of the library.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Loader;
using System.Text;
using System.Threading;
using TlvLib.Stubs;
using TlvLib.WeltaRia;
using TlvLib.WeltaRia.Packet;
using TlvLib.WeltaRia.Unpacker;
using Xunit;

namespace TlvLib.Tests {
    // One class, so that xunit runs these one at a time: Configuration.AccessCode is static.
    public class FacadeTests : IDisposable {
        static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);
        /// <summary>
        /// Port 0 lets the operating system choose a free port. The empty Log keeps the platform's
        /// lines off the test output, while they still reach Received.
        /// </summary>
        readonly PlatformServer _platform = new PlatformServer(0, "CODE-1") { Log = _ => { } };
        readonly BlockingCollection<string> _events = new BlockingCollection<string>();
        readonly int _port;
        Facade _facade;

        public FacadeTests() {
            _platform.Start();
            // The chosen port is only known once the listener has started, so it is read here
            // after Start.
            _port = _platform.Port;
        }

        public void Dispose() {
            // _facade is null in tests that never start one. Only the most recent facade is
            // stopped here, so a test that starts several stops the earlier ones itself, as
            // RefusedRegistrationsAreReported does.
            _facade?.Stop();
            _platform.Dispose();
        }

        void StartFacade(string accessCode) {
            Configuration.AccessCode = accessCode;
            _facade = new Facade(new IPEndPoint(IPAddress.Loopback, _port));
            _facade.FirstRegisterSucceed += (s, e) => _events.Add("first");
            _facade.SecondRegisterSucceed += (s, e) => _events.Add("second");
            _facade.ConnectionEstablished += (s, e) => _events.Add("established");
            _facade.ConnectionClosed += (s, e) => _events.Add("closed");
            _facade.ErrorOccurred += (s, e) => _events.Add("error " + e.Value.Message);
            _facade.Start();
        }

        static string WaitFor(BlockingCollection<string> lines, string text) {
            return ServerTests.WaitFor(lines, text);
        }

        /// <summary>
        /// Asserts that the events arrive as first, second and established, in that order, before a
        /// test sends anything.
        /// </summary>
        void Connect() {
            StartFacade("CODE-1");
            Assert.Equal("first", WaitFor(_events, ""));
            Assert.Equal("second", WaitFor(_events, ""));
            Assert.Equal("established", WaitFor(_events, ""));
        }

        /// <summary>
        /// Uses the configured station, direction and device numbers, so the KKBH, FXBH and SBBH
        /// that the platform prints match Configuration; only the lane and plate vary, and no image
        /// paths are given.
        /// </summary>
        static CarInfo Car(string lane, string plate) {
            return new CarInfo { KKBH = Configuration.KKBH, CDBH = lane, FXBH = Configuration.FXBH, SBBH = Configuration.SBBH, CTHPHM = plate, JGSJ = DateTime.Now, TXLJs = new string[0] };
        }

        [Fact]
        public void RegistersUploadsAndSetsTheClock() {
            // Deleting the file first means the wait below only ends on a file written during this
            // run. If the file never appears within Timeout, ReadAllText throws and the test
            // fails.
            File.Delete("systemtime.log");
            Connect();
            var first = Car("1", "川A12345");
            var second = Car("2", "京B67890");
            _facade.SendData(first);
            _facade.SendData(second);

            // Each CarInfo has its own SN. The trailing space in the searched text keeps SN=4 from
            // matching SN=41, for example.
            Assert.Contains("KKBH=" + Configuration.KKBH + " CDBH=1", WaitFor(_platform.Received, "data report SN=" + first.SN + " "));
            Assert.Contains("plate=京B67890", WaitFor(_platform.Received, "data report SN=" + second.SN + " "));
            var deadline = DateTime.Now + Timeout;
            while (!File.Exists("systemtime.log") && DateTime.Now < deadline) Thread.Sleep(100);
            // The platform answers time sync with its local DateTime.Now, yet the logged time is
            // compared with UtcNow, give or take one minute, so the test holds the facade to
            // logging the time in UTC.
            var set = DateTime.ParseExact(File.ReadAllText("systemtime.log").Trim(), "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            Assert.InRange(set, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1));
        }

        [Fact]
        public void StopSendsTheUnregisterPacket() {
            Connect();
            // The platform records "unregister" when a type-99 frame reaches it. Dispose then
            // stops this facade a second time.
            _facade.Stop();
            WaitFor(_platform.Received, "unregister");
        }

        [Fact]
        public void ClosedConnectionLeadsToANewRegistration() {
            Connect();
            // Closing the sockets from the platform side must make the facade report closed; the
            // later wait for "second" checks that it then registers again.
            _platform.CloseConnections();
            WaitFor(_events, "closed");
            WaitFor(_events, "second");
        }

        [Fact]
        public void RefusedRegistrationsAreReported() {
            // With the wrong code, the platform replies with result 3 and fail reason 4, which the
            // facade must report as an error. The events queue is shared by all phases below, so
            // established must not appear at any point here.
            StartFacade("WRONG");
            Assert.StartsWith("error 注册失败, 注册失败代码为", WaitFor(_events, "error"));
            _facade.Stop();
            Assert.DoesNotContain("established", _events);

            StartFacade("");
            WaitFor(_events, "error 系统接入码为空");
            _facade.Stop();

            // Disposing the platform frees the port. Waiting for two refused connections checks
            // that the facade tries again after the first failure.
            _platform.Dispose(); // no platform listening: an error, then a new try
            StartFacade("CODE-1");
            WaitFor(_events, "error Connection refused");
            WaitFor(_events, "error Connection refused");
            _facade.Stop();

            // Binds the port that the disposed platform freed. It is started but never accepts.
            var silent = new TcpListener(IPAddress.Loopback, _port); // takes the connection, never replies
            silent.Start();
            try {
                StartFacade("CODE-1");
                WaitFor(_events, "error Unable to read"); // the closed socket reads as aborted or as the end of the stream
            } finally {
                silent.Stop();
            }
        }

        [Fact]
        public void RecordWhoseWriteFailsIsKeptToBeSent() {
            var toBeSent = new BlockingCollection<CarInfo>();
            var carInfo = Car("1", "川A12345");
            toBeSent.Add(carInfo);
            var stream = new BreakingStream(2); // the time sync and the heartbeat go out, the data report fails
            new SendHandler(new ConcurrentDictionary<uint, CarInfo>(), toBeSent).Start(stream);

            // Broken is set on the third write, so this wait shows that the failing write has
            // happened before the queue is checked. The record must then be back in toBeSent, as
            // the same object.
            Assert.True(stream.Broken.Wait(Timeout));
            Assert.True(toBeSent.TryTake(out var kept, Timeout), "the record was lost");
            Assert.Same(carInfo, kept);
        }

        /// <summary>
        /// Lets the first writes through to the MemoryStream and throws IOException on the next
        /// one. With 2, writes one and two pass, and the third sets Broken and throws. The counter
        /// then goes negative, so any later write passes again.
        /// </summary>
        class BreakingStream : MemoryStream {
            int _writesLeft;
            public readonly ManualResetEventSlim Broken = new ManualResetEventSlim();
            public BreakingStream(int writes) { _writesLeft = writes; }
            public override void Write(byte[] buffer, int offset, int count) {
                if (_writesLeft-- == 0) {
                    Broken.Set();
                    throw new IOException("Broken pipe");
                }
                base.Write(buffer, offset, count);
            }
        }

        [Fact]
        public void RegistrationReplyWithoutNextAddressIsRefused() {
            // The 100 bytes follow PlatformServer's reply after its tag and length. The type sits
            // at 0, six version bytes at 2 are left zero, the access code is at 8, the result
            // short at 40, the next ip at 42, the port int at 90 (0x2328 is 9000), the fail reason
            // at 94, and four end bytes at 96.
            byte[] Reply(string ip) {
                var b = new byte[100];
                Array.Fill(b, (byte)' ', 8, 32); // access code, padded with spaces
                Array.Fill(b, (byte)' ', 42, 48); // next ip, padded with spaces
                b[1] = 1;                        // type: registration
                b[41] = 1;                       // result: success
                Encoding.UTF8.GetBytes(ip).CopyTo(b, 42);
                b[92] = 0x23;                    // port 9000
                b[93] = 0x28;
                return b;
            }

            // An ip of only spaces is refused, even though the result says success.
            Assert.False(RegistrationUnpacker.TryUnpack(Reply(""), out _));
            Assert.True(RegistrationUnpacker.TryUnpack(Reply("127.0.0.1"), out RegistrationReply reply));
            Assert.Equal(("127.0.0.1", 9000, true), (reply.Ip, reply.Port, reply.Succeed));
        }

        [Fact]
        public void SerialNumbersGoOnFromSnLog() {
            var dir = Directory.CreateTempSubdirectory().FullName;
            var cwd = Directory.GetCurrentDirectory();
            File.WriteAllText(Path.Combine(dir, "sn.log"), "41\n");
            // The library reads sn.log from the current directory, so the test points it at a
            // temporary folder whose log holds 41. The old directory is restored in finally.
            Directory.SetCurrentDirectory(dir);
            try {
                // A fresh load of the library, as a new run reads sn.log anew.
                var context = new AssemblyLoadContext("run", isCollectible: true);
                // Loading the same assembly file into the new context gives a separate CarInfo
                // type with its own static state, so it has to be reached by reflection rather
                // than through the CarInfo name compiled into the test.
                var type = context.LoadFromAssemblyPath(typeof(CarInfo).Assembly.Location).GetType(typeof(CarInfo).FullName);
                // SN is a public field: the first record after the logged 41 gets 42, and the next
                // gets 43.
                Assert.Equal(42u, type.GetField("SN").GetValue(Activator.CreateInstance(type)));
                Assert.Equal(43u, type.GetField("SN").GetValue(Activator.CreateInstance(type)));
            } finally {
                Directory.SetCurrentDirectory(cwd);
            }
        }
    }
}
