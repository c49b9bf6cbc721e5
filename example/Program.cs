// TlvLib example: plates from cameras (Server) go out to the data-submission platform (Facade).
//   Example LISTEN_PORT PLATFORM_HOST PLATFORM_PORT ACCESS_CODE
using System;
using System.Net;
using System.Threading;
using TlvLib;
using TlvLib.Packets;
using TlvLib.WeltaRia;

namespace TlvLib.Example {
    internal static class Program {
        public static int Main(string[] args) {
            // Exactly four arguments are required; any other count prints the usage line and exits
            // with code 2 before anything starts.
            if (args.Length != 4) {
                Console.Error.WriteLine("usage: Example LISTEN_PORT PLATFORM_HOST PLATFORM_PORT ACCESS_CODE");
                return 2;
            }
            // The access code is set in shared configuration before the Facade is built or
            // started.
            Configuration.AccessCode = args[3];

            // PLATFORM_HOST must be a literal IP address; IPAddress.Parse and int.Parse throw on
            // anything else.
            var facade = new Facade(new IPEndPoint(IPAddress.Parse(args[1]), int.Parse(args[2])));
            facade.FirstRegisterSucceed += (s, e) => Console.WriteLine("platform: first registration succeeded");
            facade.SecondRegisterSucceed += (s, e) => Console.WriteLine("platform: second registration succeeded");
            facade.ConnectionEstablished += (s, e) => Console.WriteLine("platform: connection established");
            facade.ConnectionClosed += (s, e) => Console.WriteLine("platform: connection closed");
            facade.ErrorOccurred += (s, e) => Console.WriteLine("platform: error: " + e.Value.Message);

            var server = new Server(int.Parse(args[0])) { UiLogger = Console.WriteLine };
            // Each accepted camera connection gets its own packet subscription, and all of them
            // forward into the one shared facade.
            server.NewConnectionEstablished += handler => handler.NewPacketReceived += (s, e) => {
                var lpi = (LicensePlateInfo)e.Packet;
                // A packet already recorded by PacketIdKeeper is logged and dropped, so a resent
                // plate is forwarded only once.
                if (PacketIdKeeper.IsDuplicated(lpi)) {
                    Console.WriteLine("plate {0} (packet {1}) seen before, dropped", lpi.PlateNo, lpi.PacketId);
                    return;
                }
                Console.WriteLine("plate {0}, speed {1}, {2} image(s)", lpi.PlateNo, lpi.Speed, lpi.Images.Length);
                // Camera, direction and device fields come from configuration, the rest from the
                // packet; plate colour is sent both as its name and as its numeric value, and the
                // image path list is empty.
                facade.SendData(new CarInfo {
                    KKBH = Configuration.KKBH,
                    FXBH = Configuration.FXBH,
                    SBBH = Configuration.SBBH,
                    CDBH = lpi.RoadNo.ToString(),
                    CTHPHM = lpi.PlateNo,
                    HPYZ = lpi.PlateColor.ToString(),
                    CTHPYS = (ushort)lpi.PlateColor,
                    JGSJ = lpi.TimeStamp,
                    CLSD = lpi.Speed,
                    TXLJs = new string[0],
                });
            };

            // Both start only after every handler is attached.
            facade.Start();
            server.Start();
            Console.WriteLine("press Enter to stop");
            Console.ReadLine();
            facade.Stop();
            server.Stop();
            Thread.Sleep(2000); // the Facade's thread sends the unregister packet, then ends
            return 0;
        }
    }
}
