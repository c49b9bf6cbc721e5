/*
 * Performs one registration exchange: connect, send a registration packet built from the
 * configured access code, then read one framed reply. A timer closes the client if no result has
 * been set 10 seconds after it is subscribed. A parsed reply yields a result holding the reply and
 * the client; an unparsable reply or EndOfStreamException yields a result holding only an error.
 */
namespace TlvLib.WeltaRia
{
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Reactive.Linq;
    using TlvLib.WeltaRia.Packet;
    using TlvLib.WeltaRia.Unpacker;

    internal class Register
    {
        public RegistrationResult RegistCore(IPEndPoint endpoint, bool isSecond)
        {
            RegistrationResult result = null;
            var client = new TcpClient();
            try
            {
                // Only EndOfStreamException becomes an error result; other exceptions, such as a
                // failed Connect, reach the caller.
                client.Connect(endpoint);

                // send packet
                var registrationPacket = TvPacketFactory.CreateRegistrationPacket();
                Observable.Timer(TimeSpan.FromSeconds(10)).Subscribe(l =>
                                                                         {
                                                                             // The timer runs on another thread and reads result;
                                                                             // it is still null only while no reply has been
                                                                             // handled.
                                                                             if (result == null)
                                                                             {
                                                                                 client.Close();
                                                                             }
                                                                         });
                TlvWriter.Write(client.GetStream(), registrationPacket);

                // read response
                var b = TlvReader.Read(client.GetStream());
                RegistrationReply registrationReply;
                if (RegistrationUnpacker.TryUnpack(b, out registrationReply))
                {
                    result = new RegistrationResult { Client = client, Error = null, Reply = registrationReply };
                }
                else
                {
                    // Client stays null here, so the caller has no connection to reuse.
                    result = new RegistrationResult { Error = new Exception("invalid reply format") };
                }
            }
            catch (EndOfStreamException ex)
            {
                result = new RegistrationResult { Error = ex };
            }
            finally
            {
                // 手动注册， 如果连接成功， 建立缓存连接（复用连接） 把结果直接返回不做任何操作， 如果连接失败， 退出该客户端
                if (client.Connected && !isSecond)
                {
                    client.Close();
                }
            }
            return result;
        }

    }
}
