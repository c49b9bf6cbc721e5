/*
 * Result codes for a data report reply, stored as ushort; 0 is not a named value.
 */
namespace TlvLib.WeltaRia.Packet
{
    enum DataReportResult : ushort
    {
        Success = 1,
        InvalidData = 2,
        OtherReason = 3,
    }
}
