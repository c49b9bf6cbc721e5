// Stand-in for the MiscUtil library: reads a stream to an exact count.
using System.IO;

namespace MiscUtil.IO {
    public static class StreamUtil {
        public static byte[] ReadExactly(Stream stream, int count) {
            var buffer = new byte[count];
            stream.ReadExactly(buffer, 0, count);
            return buffer;
        }
    }
}
