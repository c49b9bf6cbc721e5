/*
 * WeltaRia packet type codes, plus a type/value pair that holds an undecoded payload.
 */
namespace TlvLib.WeltaRia
{
    enum PacketType : short
    {
        UnDefined = -1,
        Registration = 1,
        DataReport = 3,
        HeartBeat = 5,
        TimeSync = 7,
        DeviceState = 9,
        UnRegist = 99,
    }

    struct TvPacket
    {
        public PacketType Type;
        public byte[] Value;
    }
}
