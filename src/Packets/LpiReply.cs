/*
 * Holds a packet id for a reply; every instance is created with IsReply set to true.
 */
namespace TlvLib.Packets
{
    internal class LpiReply
    {
        public string PacketId { get; private set; }
        public bool IsReply { get; private set; }

        public LpiReply(string packetId)
        {
            PacketId = packetId;
            IsReply = true;
        }
    }
}
