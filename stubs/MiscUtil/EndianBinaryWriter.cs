// Stand-in for the MiscUtil library: writes numbers to a stream in the converter's byte order.
using System.IO;
using MiscUtil.Conversion;

namespace MiscUtil.IO {
    public class EndianBinaryWriter {
        private readonly EndianBitConverter _converter;
        private readonly Stream _stream;

        public EndianBinaryWriter(EndianBitConverter converter, Stream stream) {
            _converter = converter;
            _stream = stream;
        }

        public void Write(short value) {
            Write(_converter.GetBytes(value));
        }

        public void Write(int value) {
            Write(_converter.GetBytes(value));
        }

        public void Write(byte[] value) {
            _stream.Write(value, 0, value.Length);
        }
    }
}
