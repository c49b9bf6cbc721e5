/*
 * Reads the time from a time sync reply buffer. It returns false, with DateTime.MinValue, when the
 * buffer is invalid, is of another type, or its text doesn't parse.
 */
using System;
using System.Globalization;
using System.Text;

namespace TlvLib.WeltaRia.Unpacker
{
    class TimeSyncReplyUnpacker
    {
        public static bool TryUnpack(byte[] buffer, out DateTime time)
        {
            time = DateTime.MinValue;
            if(!Helper.IsValid(buffer))
            {
                return false;
            }

            // PacketType here binds to the enum in TlvLib.WeltaRia (TimeSync = 7), not to
            // TlvLib.PacketType (1007).
            if(Helper.GetPacketType(buffer) != PacketType.TimeSync)
            {
                return false;   
            }

            // Takes 23 bytes after the 8-byte header as text, so the buffer must hold at least 31
            // bytes.
            string s = Configuration.TextEncoding.GetString(buffer, 8, 23);
            return DateTime.TryParseExact(s, ProtocolConstant.TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out time);
        }
    }
}
