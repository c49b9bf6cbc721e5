// Stand-in for the MiscUtil library: byte-order conversion, handed on to BinaryPrimitives.
using System;
using System.Buffers.Binary;

namespace MiscUtil.Conversion {
    public abstract class EndianBitConverter {
        /// <summary>
        /// Only Big is offered by this stub; MiscUtil's EndianBitConverter also has a Little
        /// converter, so code that asks for little-endian order does not build against it.
        /// </summary>
        public static BigEndianBitConverter Big { get; } = new BigEndianBitConverter();

        public abstract short ToInt16(byte[] value, int startIndex);
        public abstract ushort ToUInt16(byte[] value, int startIndex);
        public abstract int ToInt32(byte[] value, int startIndex);
        public abstract uint ToUInt32(byte[] value, int startIndex);
        public abstract byte[] GetBytes(short value);
        public abstract byte[] GetBytes(int value);
        public abstract byte[] GetBytes(uint value);
    }

    public class BigEndianBitConverter : EndianBitConverter {
        public override short ToInt16(byte[] value, int startIndex) {
            return BinaryPrimitives.ReadInt16BigEndian(value.AsSpan(startIndex));
        }

        public override ushort ToUInt16(byte[] value, int startIndex) {
            return BinaryPrimitives.ReadUInt16BigEndian(value.AsSpan(startIndex));
        }

        public override int ToInt32(byte[] value, int startIndex) {
            return BinaryPrimitives.ReadInt32BigEndian(value.AsSpan(startIndex));
        }

        public override uint ToUInt32(byte[] value, int startIndex) {
            return BinaryPrimitives.ReadUInt32BigEndian(value.AsSpan(startIndex));
        }

        public override byte[] GetBytes(short value) {
            var buffer = new byte[sizeof(short)];
            BinaryPrimitives.WriteInt16BigEndian(buffer, value);
            return buffer;
        }

        public override byte[] GetBytes(int value) {
            var buffer = new byte[sizeof(int)];
            BinaryPrimitives.WriteInt32BigEndian(buffer, value);
            return buffer;
        }

        public override byte[] GetBytes(uint value) {
            var buffer = new byte[sizeof(uint)];
            BinaryPrimitives.WriteUInt32BigEndian(buffer, value);
            return buffer;
        }
    }
}
