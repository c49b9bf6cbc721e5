/*
 * Outcome of one registration attempt: either an error, or the parsed reply together with its TCP
 * client.
 */
namespace TlvLib.WeltaRia
{
    using System;
    using System.Net.Sockets;
    using TlvLib.WeltaRia.Packet;

    internal class RegistrationResult
    {
        public Exception Error;
        public RegistrationReply Reply;
        public TcpClient Client;
    }
}
