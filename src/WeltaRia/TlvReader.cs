namespace TlvLib.WeltaRia
{
    using System.IO;
    using MiscUtil.IO;
    using NLog;

    internal class TlvReader
    {
        /// <summary>
        /// Reads one frame: a 4-byte tag (discarded), a 4-byte big-endian length, then that many
        /// bytes. The result starts at the type and version and, per TlvWriter, ends with the
        /// 4-byte ending marker.
        /// </summary>
        public static byte[] Read(Stream stream)
        {
            // read tag
            byte[] buffer;

            // i think it is safe to assume stream has enough
            buffer = StreamUtil.ReadExactly(stream, sizeof(uint));

            // read length, i hope we can trust protocol is right, so we can get the
            // packet length and read the buffer in one turn
            buffer = StreamUtil.ReadExactly(stream, sizeof(int));
            var len = Configuration.EndianBitConverter.ToInt32(buffer, 0);

            // read buffer
            buffer = StreamUtil.ReadExactly(stream, len);
            return buffer;
        }

        private static Logger _logger = LogManager.GetCurrentClassLogger();
    }
}
