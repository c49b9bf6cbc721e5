/*
 * Upper bound (20 MiB, 20971520 bytes) that PacketReader accepts for a payload length.
 */
namespace TlvLib
{
    public static class Constants
    {
        public const int MaxPacketSize = 20*1024*1024;
    }
}
