/*
 * Contract for turning a packet object into bytes to send.
 */
namespace TlvLib.PacketParsers
{
    public interface IPacketPacker
    {
        byte[] Pack(object packet);
    }
}
