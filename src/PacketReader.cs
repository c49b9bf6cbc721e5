/*
 * Runs one TCP connection that carries framed packets. Each frame is an 8-byte header (flag,
 * message id, big-endian payload length) followed by the payload. Reading is a chain of
 * asynchronous BeginRead calls: each callback fills a StateObject's header buffer, then its value
 * buffer, then starts the next read, and raises RawPacketReceived once per complete frame. Two Rx
 * interval timers, started in the constructor, send a heartbeat every 10 seconds and a time sync
 * every minute through Send, which a lock serializes with other senders. Socket errors, end of
 * stream and oversized lengths all lead into CleanUp, which stops both timers and closes the
 * client.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Reactive.Linq;
using MiscUtil;
using MiscUtil.Conversion;
using NLog;
using TlvLib.PacketParsers;

namespace TlvLib
{
    public class PacketReader
    {
        const int Headerlen = 4;

        private readonly TcpClient _client;
        private TlvPacker _packer = new TlvPacker();
        private TimeSyncPacker _timeSyncPacker;
        /// <summary>
        /// Serializes Send so that frames written from timer threads and from callers don't
        /// interleave on the socket.
        /// </summary>
        private object _sendLock = new object();
        private IDisposable _heartBeatTimerObserver;
        private IDisposable _timeSyncTimerObserver;
        /// <summary>
        /// Captured at construction so that status messages can still name the peer after the
        /// socket has been closed.
        /// </summary>
        private EndPoint _remoteEndpoint;
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        public PacketReader(TcpClient tcpClient)
        {
            if(tcpClient == null)
            {
                throw new ArgumentNullException("tcpClient");
            }

            _client = tcpClient;
            _remoteEndpoint = tcpClient.Client.RemoteEndPoint;
            _timeSyncPacker = new TimeSyncPacker();
            InitTimers();
        }
        private void InitTimers()
        {
            // The timers run from construction, not from Start. Their ticks fire on background
            // threads, and Send drops them while the client is not connected.
            var heartBeatTimerObservable = Observable.Interval(TimeSpan.FromSeconds(10));
            _heartBeatTimerObserver = heartBeatTimerObservable.Subscribe(i => SendHeartBeat());

            var timeSyncTimerObservable = Observable.Interval(TimeSpan.FromMinutes(1));
            _timeSyncTimerObserver = timeSyncTimerObservable.Subscribe(i => SendTimeSync());
        }

        private void SendTimeSync()
        {
            var timeSyncBytes = _timeSyncPacker.Pack(DateTime.Now);
            RawPacket packet = new RawPacket
                                   {
                                       IsRequest = true,
                                       MessageId = PacketType.TimeSync,
                                       Payload = timeSyncBytes
                                   };

            Send(packet);
        }

        private void SendHeartBeat()
        {
            // A heartbeat has no payload, so TlvPacker packs it to a bare 8-byte header with
            // length 0.
            RawPacket packet = new RawPacket
            {
                IsRequest = true,
                MessageId = PacketType.HeartBeat,
            };

            Send(packet);
        }

        public event RawPacketHandler RawPacketReceived;

        public event StatusReportHandler StatusReport;

        public bool AutoReconnect
        {
            get;
            set;
        }

        public void OnStatusReport(String status)
        {
            StatusReportHandler handler = StatusReport;
            if (handler != null) handler(this, new EventArgs<String>(status));
        }

        public void Start()
        {
            BeginRead();
        }

        public void Stop()
        {
            AutoReconnect = false;
            CleanUp();
        }

        public void Send(RawPacket packet)
        {
            lock(_sendLock)
            {
                try
                {
                    // Packets sent while disconnected are dropped silently, not queued.
                    if (_client != null && _client.Connected)
                    {
                        byte[] rawBytes = _packer.Pack(packet);
                        _client.Client.Send(rawBytes);
                        _client.GetStream().Flush();
                    }
                }
                catch
                {
                    // Any send failure tears down the whole connection, timers included, instead
                    // of retrying.
                    CleanUp();
                }
            }
        }

        /// <summary>
        /// Called from Send, BeginRead, ReadCallback and Stop, so it can run more than once and on
        /// different threads.
        /// </summary>
        private void CleanUp()
        {
            if(_heartBeatTimerObserver != null)
            {
                _heartBeatTimerObserver.Dispose();
            }

            if(_timeSyncTimerObserver != null)
            {
                _timeSyncTimerObserver.Dispose();
            }

            if(_client != null)
            {
                _client.Close();
            }
        }

        private void RaiseRawPacketReceived(RawPacketReceivedEventArgs args)
        {
            RawPacketHandler handler = RawPacketReceived;
            if (handler != null) handler(this, args);
        }

        private void ReportConnectStatus(string status)
        {
            IPEndPoint ep = _remoteEndpoint as IPEndPoint;
            string s = string.Format("连接 {0}:{1} {2}", ep.Address, ep.Port, status);
            OnStatusReport(s);
        }

        private void BeginRead()
        {
            // A time sync goes out before the first read, so the peer gets the clock at once
            // instead of waiting for the first one-minute tick.
            SendTimeSync();
            StateObject stateObj = new StateObject();

            try
            {
                // Starts the read chain. Each completion re-arms itself in ReadCallback, so one
                // read stays pending per Start call.
                _client.GetStream().BeginRead(stateObj.Header,
                                    stateObj.HeaderBytesCount,
                                    stateObj.Header.Length - stateObj.HeaderBytesCount,
                                   new AsyncCallback(ReadCallback), stateObj);
            }
            catch (Exception)
            {
                CleanUp();
            }

            
        }

        private void ReadCallback(IAsyncResult ar)
        {
            int bytesRead = 0;
            NetworkStream networkStream;
            StateObject stateObj = (StateObject)ar.AsyncState;

            try
            {
                networkStream = _client.GetStream();
                // EndRead returning 0 means the peer closed the stream; an exception means the
                // connection broke. Both end in CleanUp.
                bytesRead = networkStream.EndRead(ar);
                
                if (bytesRead == 0)
                {
                    ReportConnectStatus("关闭连接");
                    CleanUp();
                    return;
                }
            }
            catch
            {
                ReportConnectStatus("中断");
                CleanUp();
                return;
            }

            if (stateObj.IsReadingHeader)
            {
                // A read may deliver fewer bytes than requested, so the count accumulates until
                // all 8 header bytes have arrived.
                stateObj.HeaderBytesCount += bytesRead;

                if (stateObj.HeaderBytesCount == stateObj.Header.Length)
                {
                    stateObj.IsReadingHeader = false;
                    EndianBitConverter ebc = EndianBitConverter.Big;
                    // Bytes 4 to 7 hold the payload length, big-endian. For example, 00 00 01 00
                    // gives 256.
                    uint len = ebc.ToUInt32(stateObj.Header, StateObject.HeaderBytesLen/2);
                    
                    // Caps allocation at MaxPacketSize. A larger length closes the connection
                    // instead of allocating the buffer.
                    if(len > Constants.MaxPacketSize)
                    {
                        string msg = "收到超长数据包, 断开连接";
                        _logger.Fatal(msg, len);
                        ReportConnectStatus(msg);
                        CleanUp();
                        return;
                    }

                    stateObj.Value = new byte[len];
                    // Zeroed so that the header bytes just counted are not also added to the value
                    // count below.
                    bytesRead = 0;
                }
            }
            // This is a second check, not an else, so a zero-length payload completes in the same
            // callback: Value.Length 0 equals ValueBytesCount 0, and the packet is raised without
            // another read.
            if (!stateObj.IsReadingHeader)
            {
                stateObj.ValueBytesCount += bytesRead;

                if (stateObj.Value.Length == stateObj.ValueBytesCount)
                {
                    // Bytes 2 to 3 hold the message id. BitConverter reads in host order, so
                    // NetworkToHostOrder swaps it from big-endian. For example, 03 EC becomes
                    // 1004, the heartbeat id.
                    short network = BitConverter.ToInt16(stateObj.Header, 2);
                    short msgId = IPAddress.NetworkToHostOrder(network);
                     
                    // IsRequest is not set from header bytes 0 to 1, so received packets always
                    // carry false.
                    RawPacket packet = new RawPacket()
                    {
                        MessageId = msgId,
                        Payload = stateObj.Value
                    };

                    // Handler exceptions are reported as status text but don't stop the read loop.
                    try
                    {
                        RaiseRawPacketReceived(new RawPacketReceivedEventArgs(packet));
                    }
                    catch(Exception ex)
                    {
                        var s = "处理数据包时发生异常：" + ex.Message;
                        ReportConnectStatus(s);
                    }

                    // A fresh object resets the header and value counts for the next frame. The
                    // delivered Payload array is then no longer reused by later reads.
                    stateObj = new StateObject();
                    //继续读下一个数据包
                    stateObj.IsReadingHeader = true;
                }
            }
            
            try
            {
                // Re-arms the read for whatever remains of the current buffer, starting after the
                // bytes already received.
                if (stateObj.IsReadingHeader)
                {
                    networkStream.BeginRead(stateObj.Header,
                                            stateObj.HeaderBytesCount,
                                            stateObj.Header.Length - stateObj.HeaderBytesCount,
                                            new AsyncCallback(ReadCallback), stateObj);
                }
                else
                {
                    networkStream.BeginRead(stateObj.Value,
                                            stateObj.ValueBytesCount,
                                            stateObj.Value.Length - stateObj.ValueBytesCount,
                                            new AsyncCallback(ReadCallback), stateObj);
                }
            }
            catch
            {
                ReportConnectStatus("中断");
                CleanUp();
                return;
            }
        }
    }

    /// <summary>
    /// Per-frame read progress passed through BeginRead's state argument: header bytes and value
    /// bytes received so far, and which buffer is being filled.
    /// </summary>
    class StateObject
    {
        public const int HeaderBytesLen = 8;
        public int HeaderBytesCount;
        public int ValueBytesCount;
        public byte[] Value;
        public bool IsReadingHeader = true;
        
        //Header len = 2bytes Requestorresponse + 2bytes MessageId
        //+ 4bytes Payload Len
        public byte[] Header = new byte[HeaderBytesLen];
        
    }
}
