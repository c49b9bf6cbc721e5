/*
 * Listens on a TCP port and builds a PacketReader and PacketHandler for each accepted client.
 * Start binds the listener on all interfaces and posts an asynchronous accept. Each AcceptCallback
 * sets up one connection, announces its handler through NewConnectionEstablished, starts the
 * reader and then posts the next accept, so clients are accepted one after another. Socket
 * failures while binding or accepting close the listener and schedule Start again ten seconds
 * later through a one-shot timer.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace TlvLib {
    public class Server {
        private readonly int _port;
        private TcpListener _tcpListener;
        private bool _started;

        private Timer _timer;

        public event Action<PacketHandler> NewConnectionEstablished;

        public Action<string> UiLogger { get; set; }

        public void OnNewConnectionEstablished(PacketHandler packetHandler) {
            Action<PacketHandler> handler = NewConnectionEstablished;
            if (handler != null) handler(packetHandler);
        }

        public Server(int port) {
            _port = port;
            // The timer is created disabled; each Restart arms it for a single run of Start.
            _timer = new Timer((o) => Start(), null, Timeout.Infinite, Timeout.Infinite);
        }

        public void Start() {
            // A new listener is created on every Start, including retries, replacing the one
            // closed by Restart.
            _tcpListener = new TcpListener(IPAddress.Any, _port);
            try {
                var message = string.Format("开始监听端口{0}", _port);
                LogToUi(message);
                // The backlog allows 5 pending connections.
                _tcpListener.Start(5);
            } catch (SocketException ex) {
                var message = string.Format("监听端口发生异常，程序无法正常运行，请确认端口{0}未被占用，或者只有一个程序实例在运行。",
                                            _port);
                LogToUi(message);
                Restart();
                return;
            }

            AcceptClient();
        }

        public void Stop() {
            CloseSocket();
        }

        private void AcceptClient() {
            try {
                _tcpListener.BeginAcceptTcpClient(AcceptCallback, _tcpListener);
            } catch (SocketException ex) {
                Restart();
            } catch (ObjectDisposedException) { }
        }

        private void CloseSocket() {
            if (_tcpListener != null) {
                _tcpListener.Stop();
            }
        }

        private void Restart() {
            CloseSocket();
            // The period is Timeout.Infinite, so the retry fires once; if Start fails again, it
            // calls Restart to schedule the next retry.
            _timer.Change(10000, Timeout.Infinite);
        }

        private void AcceptCallback(IAsyncResult ar) {
            var tcpListener = (TcpListener) ar.AsyncState;
            try {
                var client = tcpListener.EndAcceptTcpClient(ar);

                var message = string.Format("收到连接来自：{0}", client.Client.RemoteEndPoint);
                LogToUi(message);

                var reader = new PacketReader(client);
                var handler = new PacketHandler(reader);
                handler.SetLogger(UiLogger);
                // Subscribers receive the handler before reader.Start, so they can attach to
                // NewPacketReceived before any packet is read.
                OnNewConnectionEstablished(handler);

                reader.StatusReport += ReaderOnStatusReport;
                reader.Start();
            } catch (ObjectDisposedException) {
                return;
            } catch (SocketException) {}

            AcceptClient();
        }

        private void ReaderOnStatusReport(object sender, MiscUtil.EventArgs<string> args) {
            LogToUi(args.Value);
        }

        private void LogToUi(string message) {
            if (UiLogger != null) {
                UiLogger(message);
            }
        }
    }
}
