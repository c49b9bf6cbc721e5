/*
 * Keeps a registered connection to a remote data server alive on a background thread and streams
 * queued CarInfo records over it. Start launches ConnectThread, which loops through three steps.
 * It registers at the given endpoint, then registers at the endpoint named in that reply, then
 * hands the second registration's TCP stream to a SendHandler and a ReceiveHandler. Both handlers
 * share the history dictionary, and the SendHandler also gets the outgoing queue. The thread then
 * blocks on an auto-reset event until either handler reports its connection closed or Stop is
 * called. It then stops both handlers and starts over. Failures raise ErrorOccurred and are
 * retried after three seconds. SendData only enqueues.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using MiscUtil;
using MiscUtil.IO;
using NLog;
using TlvLib.Packets;

namespace TlvLib.WeltaRia {
    public class Facade {
        private readonly IPEndPoint _remoteEp;
        private SendHandler _sendHandler;
        private ReceiveHandler _rcvHandler;
        private Thread _thread;
        private CancellationTokenSource _cts;
        /// <summary>
        /// Auto-reset, so each Set releases one WaitOne. A Set that arrives while nothing is
        /// waiting stays signalled and makes the next WaitOne return immediately.
        /// </summary>
        private readonly EventWaitHandle _wait = new EventWaitHandle(false, EventResetMode.AutoReset);
        /// <summary>
        /// Created once and passed to every new SendHandler and ReceiveHandler, so its contents
        /// persist across reconnections.
        /// </summary>
        private ConcurrentDictionary<uint, CarInfo> _carInfosHistory = new ConcurrentDictionary<uint, CarInfo>();

        /// <summary>
        /// Also created once and handed to each new SendHandler, so records added while
        /// disconnected remain queued for the next connection.
        /// </summary>
        private BlockingCollection<CarInfo> _carInfosToBeSend =
            new BlockingCollection<CarInfo>();

        private Logger _logger = LogManager.GetCurrentClassLogger();
        public event EventHandler<EventArgs<Exception>> ErrorOccurred;
        public event EventHandler FirstRegisterSucceed;
        public event EventHandler SecondRegisterSucceed;

        public void OnSecondRegisterSucceed(EventArgs e) {
            EventHandler handler = SecondRegisterSucceed;
            if (handler != null) handler(this, e);
        }

        public event EventHandler ConnectionEstablished;
        public event EventHandler ConnectionClosed;

        public void OnConnectionClosed(EventArgs e) {
            EventHandler handler = ConnectionClosed;
            if (handler != null) handler(this, e);
        }

        public void OnRegisterSucceed(EventArgs e) {
            EventHandler handler = FirstRegisterSucceed;
            if (handler != null) handler(this, e);
        }

        public void OnConnectionEstablished(EventArgs e) {
            EventHandler handler = ConnectionEstablished;
            if (handler != null) handler(this, e);
        }

        public void OnErrorOccurred(EventArgs<Exception> e) {
            EventHandler<EventArgs<Exception>> handler = ErrorOccurred;
            if (handler != null) handler(this, e);
        }

        public Facade(IPEndPoint remoteEp) {
            if (remoteEp == null) {
                throw new ArgumentNullException("remoteEp");
            }
            _remoteEp = remoteEp;
        }


        /// <summary>
        /// A transport exception takes precedence; otherwise an exception is built from the
        /// server's fail reason, and a successful reply with no error raises nothing.
        /// </summary>
        private void ReportError(RegistrationResult reply) {
            Exception ex = null;
            if (reply.Error != null) {
                ex = reply.Error;
            } else if (!reply.Reply.Succeed) {
                var message = string.Format("注册失败, 注册失败代码为{0}", reply.Reply.FailReason);
                ex = new Exception(message);
            }

            if (ex != null) {
                OnErrorOccurred(new EventArgs<Exception>(ex));
            }
        }

        private void StartConnectThread(IPEndPoint remoteEp) {
            _cts = new CancellationTokenSource();
            _thread = new Thread(ConnectThread);
            // Background, so this thread does not keep the process alive on its own.
            _thread.IsBackground = true;
            _thread.Start(remoteEp);
        }

        private void ConnectThread(object remoteEp) {
            var ep = (IPEndPoint)remoteEp;
            bool hasRegisterSucceed = false;
            TcpClient client = null;
            while (true) {
                try {
                    // Cancellation is checked only at the top of each pass, so Stop takes effect
                    // once the current wait, sleep or registration attempt finishes. An unregister
                    // packet is sent only if the last connection registered and the client still
                    // reports connected.
                    if (_cts.IsCancellationRequested) {
                        if (hasRegisterSucceed && client != null && client.Connected) {
                            UnRegister(client);
                        }
                        break;
                    }

                    var register = new Register();
                    // First registration; RegistCore is called with false here, and the reply
                    // supplies the IP and port used for the second registration.
                    var regReply = register.RegistCore(ep, false);

                    if (RegistSucceed(regReply)) {
                        OnRegisterSucceed(EventArgs.Empty);

                        // IPAddress.Parse throws on a malformed address string; the catch below
                        // reports it and retries after three seconds.
                        var remoteEpSecond = new IPEndPoint(IPAddress.Parse(regReply.Reply.Ip), regReply.Reply.Port);
                        var registerResultSecond = register.RegistCore(remoteEpSecond, true);
                        if (RegistSucceed(registerResultSecond)) {
                            OnSecondRegisterSucceed(EventArgs.Empty);
                            hasRegisterSucceed = true;
                            client = registerResultSecond.Client;

                            // Fresh handlers are built for every connection, and each signals
                            // _wait when its side closes so the loop can reconnect.
                            _sendHandler = new SendHandler(_carInfosHistory, _carInfosToBeSend);
                            _sendHandler.ConnectionClosed += (sender, args) => {
                                                               OnConnectionClosed(EventArgs.Empty);
                                                               _wait.Set();
                                                             };
                            _sendHandler.ErrorOccurred += (sender, args) => OnErrorOccurred(new EventArgs<Exception>(args.Value));
                            _rcvHandler = new ReceiveHandler(_carInfosHistory);
                            _rcvHandler.ConnectionClosed += (sender, args) => {
                                                               OnConnectionClosed(EventArgs.Empty);
                                                               _wait.Set();
                                                            };
                            _rcvHandler.ErrorOccurred += (sender, args) => OnErrorOccurred(new EventArgs<Exception>(args.Value));

                            // Both handlers are started on the same stream.
                            var stream = client.GetStream();
                            _sendHandler.Start(stream);
                            _rcvHandler.Start(stream);
                            OnConnectionEstablished(EventArgs.Empty);
                            // Blocks until a handler signals closure or Stop sets the event.
                            _wait.WaitOne();
                            _sendHandler.Stop();
                            _rcvHandler.Stop();
                            // A one-second pause before looping back to register again.
                            Thread.Sleep(1000);
                        } else {
                            // Clearing the flag after a failed registration means a later Stop
                            // sends no unregister packet.
                            hasRegisterSucceed = false;
                            ReportError(registerResultSecond);
                            Thread.Sleep(3000);
                        }
                    } else {
                        hasRegisterSucceed = false;
                        ReportError(regReply);
                        Thread.Sleep(3000);
                    }
                } catch(Exception ex) {
                    // Any exception in a pass, including one thrown by an event subscriber, is
                    // logged, reported and retried after three seconds; the loop exits only
                    // through the cancellation check.
                    _logger.ErrorException("连接数据提交服务器出现错误", ex);
                    OnErrorOccurred(new EventArgs<Exception>(ex));
                    Thread.Sleep(3000);
                } 
            }
        }

        /// <summary>
        /// Success needs both no transport error and a reply whose Succeed flag is set.
        /// </summary>
        private static bool RegistSucceed(RegistrationResult regResult) {
            return regResult.Error == null && regResult.Reply.Succeed;
        }

        private void UnRegister(TcpClient client) {
            var unRegisterPacket = TvPacketFactory.CreateUnregisterPacket();
            TlvWriter.Write(client.GetStream(), unRegisterPacket, true);
        }

        public void Start() {
            StartConnectThread(_remoteEp);
        }

        /// <summary>
        /// Before Start, _cts is null and Stop does nothing. Setting _wait wakes a thread blocked
        /// in WaitOne so it can reach the cancellation check.
        /// </summary>
        public void Stop() {
            if (_cts != null) {
                _cts.Cancel();
                _wait.Set();
            }
        }

        /// <summary>
        /// Only enqueues; the record is sent once a SendHandler working from this queue takes it.
        /// </summary>
        public void SendData(CarInfo carInfo) {
            _carInfosToBeSend.Add(carInfo);
        }
    }
}

namespace TlvLib {
    class Helper {
    }
}
