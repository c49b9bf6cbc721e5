/*
 * Encodes a DateTime as seven 16-bit fields, year to millisecond, in the shared byte order. The
 * result is a 14-byte buffer laid out as PacketParserBase.ReadTime expects.
 */
using System;
using System.IO;
using MiscUtil.Conversion;
using MiscUtil.IO;

namespace TlvLib.PacketParsers {
    class TimeSyncPacker {
        public byte[] Pack(DateTime now) {
            // 32 is only the initial capacity; ToArray returns just the 14 bytes written.
            var ms = new MemoryStream(32);
            var writer = new EndianBinaryWriter(Config.EndianBitConverter, ms);

            writer.Write((short) now.Year);
            writer.Write((short) now.Month);
            writer.Write((short) now.Day);
            writer.Write((short) now.Hour);
            writer.Write((short) now.Minute);
            writer.Write((short) now.Second);
            writer.Write((short) now.Millisecond);

            return ms.ToArray();
        }
    }
}
