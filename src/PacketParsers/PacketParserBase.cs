/*
 * Shared base for packet parsers. It supplies the GB2312 and ASCII encodings, a write-only logger,
 * a helper for zero-terminated field length, and a reader for a 14-byte timestamp.
 */
using System;
using System.Text;
using MiscUtil.IO;

namespace TlvLib.PacketParsers {
    public abstract class PacketParserBase : IPacketParser {
        /// <summary>
        /// Static initializers run in textual order, so this registration happens before GB2312 is
        /// looked up on the next line; on runtimes without that built-in code page, the lookup
        /// would otherwise fail.
        /// </summary>
        private static readonly bool CodePagesRegistered = RegisterCodePages();
        protected static Encoding GbkEncoding = Encoding.GetEncoding("GB2312");
        protected static Encoding AsciiEncoding = Encoding.ASCII;
        private Action<string> _logger;

        public abstract bool CanParse(RawPacket packet);
        public abstract object Parse(RawPacket packet);

        public Action<string> Logger {
            set {
                if (value == null) {
                    throw new ArgumentNullException("Logger");
                }
                _logger = value;
            }
        }

        private static bool RegisterCodePages() {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return true;
        }

        /// <summary>
        /// Returns the index of the first zero byte, or the full length if there is none; for
        /// example, {65, 66, 0, 67} gives 2.
        /// </summary>
        protected int CountNonZero(byte[] buffer) {
            int count = 0;
            
            for (count = 0; count < buffer.Length; count++) {
                if (buffer[count] == 0) break;
            }
            return count;
        }

        /// <summary>
        /// Does nothing until Logger has been set.
        /// </summary>
        protected void Log(string message) {
            if (_logger != null) {
                _logger(message);
            }
        }

        /// <summary>
        /// Reads seven 16-bit fields, year through millisecond, for 14 bytes in total; out-of-range
        /// values make the DateTime constructor throw.
        /// </summary>
        protected DateTime ReadTime(EndianBinaryReader reader) {
            var year = reader.ReadInt16();
            var month = reader.ReadInt16();
            var day = reader.ReadInt16();
            var hour = reader.ReadInt16();
            var min = reader.ReadInt16();
            var sec = reader.ReadInt16();
            var millisec = reader.ReadInt16();

            return new DateTime(year, month, day, hour, min, sec, millisec);
        }
    }
}
