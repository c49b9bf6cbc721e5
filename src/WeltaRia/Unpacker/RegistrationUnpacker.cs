/*
 * Reads a registration reply from a buffer that starts at the type field. The access code, result
 * code, next IP, port and fail reason are taken from fixed offsets.
 */
namespace TlvLib.WeltaRia.Unpacker
{
    using TlvLib.WeltaRia.Packet;

    // check validity of packet and unpack datagram into packet
    internal static class RegistrationUnpacker
    {
        public static bool TryUnpack(byte[] buffer, out RegistrationReply packet)
        {
            packet = null;

            if (!Helper.IsValid(buffer))
            {
                return false;
            }

            // check type
            var type = Helper.GetPacketType(buffer);
            if (type != PacketType.Registration)
            {
                return false;
            }

            // get access code, skip type and version, so we start at index of 8
            var accessCodeLen = Helper.CountUptoWhiteSpace(buffer, 8, 0x20);
            var accessCode = Configuration.TextEncoding.GetString(buffer, 8, accessCodeLen);
           
            
            // get result code
            var successCode = Configuration.EndianBitConverter.ToInt16(buffer, 0x28);
            var success = successCode == 1 || successCode == 2;

            // get next ip/port string
            var ipLen = Helper.CountUptoWhiteSpace(buffer, 42, 48);
            var ip = Configuration.TextEncoding.GetString(buffer, 42, ipLen);
            // Only code 1 requires a non-empty IP and a positive port; with any other code, an
            // empty IP or zero port is still accepted.
            if (string.IsNullOrEmpty(ip) && successCode == 1)
            {
                return false;
            }
            var port = Configuration.EndianBitConverter.ToInt32(buffer, 90);
            if (port <= 0 && successCode == 1)
            {
                return false;
            }
            var failReason = Configuration.EndianBitConverter.ToInt16(buffer, 94);
            packet = new RegistrationReply { AccessCode = accessCode, FailReason = failReason, Ip = ip, Port = port, Succeed = success };
            return true;
        }
    }
}
