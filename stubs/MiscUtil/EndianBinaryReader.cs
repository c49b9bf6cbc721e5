// Stand-in for the MiscUtil library: reads numbers from a stream in the converter's byte order.
using System;
using System.IO;
using MiscUtil.Conversion;

namespace MiscUtil.IO {
    public class EndianBinaryReader : IDisposable {
        private readonly EndianBitConverter _converter;
        private readonly Stream _stream;

        /// <summary>
        /// Null arguments pass here, while MiscUtil's constructor throws ArgumentNullException.
        /// </summary>
        public EndianBinaryReader(EndianBitConverter converter, Stream stream) {
            _converter = converter;
            _stream = stream;
        }

        // As many bytes as the stream still holds, up to count.
        public byte[] ReadBytes(int count) {
            var buffer = new byte[count];
            Array.Resize(ref buffer, _stream.ReadAtLeast(buffer, count, throwOnEndOfStream: false));
            return buffer;
        }

        public byte ReadByte() {
            return StreamUtil.ReadExactly(_stream, 1)[0];
        }

        public short ReadInt16() {
            return _converter.ToInt16(StreamUtil.ReadExactly(_stream, 2), 0);
        }

        public int ReadInt32() {
            return _converter.ToInt32(StreamUtil.ReadExactly(_stream, 4), 0);
        }

        public uint ReadUInt32() {
            return _converter.ToUInt32(StreamUtil.ReadExactly(_stream, 4), 0);
        }

        public void Dispose() {
            _stream.Dispose();
        }
    }
}
