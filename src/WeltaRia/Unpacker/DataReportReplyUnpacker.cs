/*
 * Recognizes a data report reply in a buffer returned by TlvReader.Read and extracts its serial
 * number and result code.
 */
namespace TlvLib.WeltaRia.Unpacker
{
    using TlvLib.WeltaRia.Packet;

    internal class DataReportReplyUnpacker
    {
        public static bool TryUnpack(byte[] buffer, out DataReportReply dataReportReply)
        {
            dataReportReply = null;

            if (!Helper.IsValid(buffer))
            {
                return false;
            }

            // check type
            var type = Helper.GetPacketType(buffer);
            if (type != PacketType.DataReport)
            {
                return false;
            }

            // The offsets are: type at 0–1, version text at 2–7, SN at 8–11, and the result as an
            // unsigned short at 12–13. A shorter buffer makes the converter throw, and
            // ReceiveHandler catches that.
            var sn = Configuration.EndianBitConverter.ToUInt32(buffer, 8 /* skip type and version identifier */);

            var result = (DataReportResult)Configuration.EndianBitConverter.ToUInt16(buffer, 8 + 4);
            dataReportReply = new DataReportReply { Result = result, SN = sn };
            
            return true;
        }
    }
}
