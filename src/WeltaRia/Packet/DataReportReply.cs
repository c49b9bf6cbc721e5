/*
 * Reply to a data report: the serial number it answers and its result code.
 */
namespace TlvLib.WeltaRia.Packet
{
    internal class DataReportReply
    {
        public uint SN;
        public DataReportResult Result;
    }
}
