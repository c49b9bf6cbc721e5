/*
 * Byte helpers for the protocol: read the packet type from the first two bytes, pack text into
 * fixed-width space-padded fields, and measure such fields when reading them back.
 */
namespace TlvLib.WeltaRia
{
    using System;
    using System.IO;

    internal static class Helper
    {
        public static bool IsValid(byte[] buffer)
        {
            return true;
        }

        public static PacketType GetPacketType(byte[] buffer)
        {
            // The type is the first two bytes, read big-endian; values outside PacketType come
            // back as UnDefined, so callers compare against known types only.
            short type = Configuration.EndianBitConverter.ToInt16(buffer, 0);
            if (!Enum.IsDefined(typeof(PacketType), type))
            {
                return PacketType.UnDefined;
            }
            return (PacketType)type;
        }

        // get bytes, fill unused buffer with white space
        public static byte[] GetBytes(string text, int length)
        {
            // try get buffer
            var buffer = Configuration.TextEncoding.GetBytes(text);
            // The limit is in encoded UTF-8 bytes, not characters; for example, six Chinese
            // characters take 18 bytes. Text that is too long throws instead of being truncated.
            if (buffer.Length > length)
            {
                throw new ArgumentException("text is too long to fit in destination byte array");
            }

            // fill white space
            var result = new byte[length];
            // Padding uses StringEndingFlag (0x20), so "AB" in a 4-byte field becomes 41 42 20 20.
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = ProtocolConstant.StringEndingFlag;
            }

            Buffer.BlockCopy(buffer, 0, result, 0, buffer.Length);
            return result;
        }

        // count bytes before first white space
        public static int CountUptoWhiteSpace(byte[] buffer, int startIndex, int len)
        {
            if (buffer == null) throw new ArgumentNullException("s");
           
            int count = 0;
            {
                // Counts from startIndex until a space byte or len bytes; for example, "abc "
                // starting at startIndex gives 3.
                for (count = 0; count < buffer.Length && count < len; count++)
                {
                    if (buffer[count + startIndex] == ProtocolConstant.StringEndingFlag)
                    {
                        break;
                    }
                }
            }
            return count;
        }

        public static void WriteAllBytes(Stream stream, byte[] buffer)
        {
            stream.Write(buffer, 0, buffer.Length);
        }
    }
}
