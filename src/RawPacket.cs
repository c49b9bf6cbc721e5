/*
 * One frame: request flag, message id and payload bytes, as a value type.
 */
namespace TlvLib
{
    public struct RawPacket
    {
        public bool IsRequest;
        public short MessageId;
        public byte[] Payload;
    }
}
