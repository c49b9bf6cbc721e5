/*
 * Turns raw packets from one PacketReader into parsed objects and answers licence plate reports.
 * The constructor subscribes to the reader's RawPacketReceived event and registers two parsers.
 * Each incoming packet is offered to every parser, and any parser whose CanParse accepts it parses
 * it, so more than one parser may handle the same packet. A parsed LicensePlateInfo is
 * acknowledged back through the same reader and then published through NewPacketReceived. Other
 * parsed results, such as camera status, are parsed but not published. Packets no parser accepts
 * are only logged.
 */
using System;
using System.Collections.Generic;
using NLog;
using TlvLib.PacketParsers;
using TlvLib.Packets;

namespace TlvLib {
    public class PacketHandler {
        private readonly PacketReader _packetReader;

        private readonly List<IPacketParser> _packetParsers = new List<IPacketParser>();
        private Action<string> _logger;
        private readonly LpiReplyPacker _lpiReplyPacker = new LpiReplyPacker();

        private static readonly Logger FileLogger = LogManager.GetCurrentClassLogger();

        private Dictionary<string, DateTime> _receivedPackets =
            new Dictionary<string, DateTime>();

        /// <summary>
        /// Static, so one predicate is shared by every handler; the default returns false for any
        /// string.
        /// </summary>
        public static Func<string, bool> IsInWhiteLists
        {
            get { return _isInWhiteLists; }
            set { _isInWhiteLists = value; }
        }

        private static Func<string, bool> _isInWhiteLists = s => false;

        public event NewPacketEventHandler NewPacketReceived;

        public void RaiseNewPacketReceived(NewPacketEventArgs args) {
            var handler = NewPacketReceived;
            if (handler != null) handler(this, args);
        }

        /// <summary>
        /// The logger must be non-null, because the parsers' Logger setter throws
        /// ArgumentNullException on null, which happens before _logger is assigned.
        /// </summary>
        public void SetLogger(Action<string> logger) {
            foreach (var packetParser in _packetParsers) {
                packetParser.Logger = logger;
            }
            _logger = logger;
        }

        public PacketHandler(PacketReader packetReader) {
            if (packetReader == null) {
                throw new ArgumentNullException("packetReader");
            }
            _packetReader = packetReader;
            // The handler lives off the reader's event from here on, so the reader must raise
            // RawPacketReceived for anything to be parsed.
            _packetReader.RawPacketReceived += PacketReaderRawPacketReceived;
            InitParsers();
        }
       

        private void InitParsers() {
            _packetParsers.Add(new PacketParser());
            _packetParsers.Add(new CameraStatusReportPacketParser());
        }

        private void PacketReaderRawPacketReceived(object sender, RawPacketReceivedEventArgs args) {
            var isParsed = false;
            foreach (var parser in _packetParsers) {
                if (parser.CanParse(args.Packet)) {
                    isParsed = true;
                    var packet = parser.Parse(args.Packet);
                    // The acknowledgement goes out before subscribers are notified, so the reply
                    // is already sent even if a subscriber throws.
                    HandleAck(packet);
                    var lpi = packet as LicensePlateInfo;
                    if (lpi != null) {
                        RaiseNewPacketReceived(new NewPacketEventArgs(packet));
                    }
                }
            }
            if (!isParsed) {
                // This goes only to the logger set through SetLogger; nothing is logged when none
                // was set.
                Log("该数据包被丢弃");
            }
        }

        private void HandleAck(object obj) {
            if (obj is LicensePlateInfo) {
                var lpi = (LicensePlateInfo)obj;
                // The reply payload is the report's PacketId in a fixed 64-byte ASCII field.
                var packetBuffer = _lpiReplyPacker.Pack(lpi.PacketId);
                var packet = new RawPacket {
                    IsRequest = false,
                    MessageId = PacketType.LicensePlateInfoAck,
                    Payload = packetBuffer,
                };
                _packetReader.Send(packet);
            }
        }

        private void Log(string msg) {
            if (_logger != null) {
                _logger(msg);
            }
        } 
    }
}
