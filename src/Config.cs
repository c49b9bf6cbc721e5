/*
 * Holds the shared byte-order converter, big-endian unless replaced, used when packets are read
 * and written.
 */
using MiscUtil.Conversion;
using MiscUtil.IO;
using ProtoBuf;
using TlvLib.Packets;

namespace TlvLib {
    public static class Config {
        static Config() {
            EndianBitConverter = new BigEndianBitConverter();
        }

        public static EndianBitConverter EndianBitConverter { get; set; }
    }
}
