/*
 * Runs a background thread that writes to the server stream. Each pass sends a time sync and a
 * heartbeat, then one queued vehicle record if there is one, otherwise it sleeps 3 seconds. It
 * then sends another heartbeat if 30 seconds have passed since the last write. Records come from
 * the BlockingCollection given to the constructor. After a successful write, each record stays in
 * the SN-keyed dictionary until a reply removes it. A record whose write throws IOException goes
 * back on the queue, and the thread ends.
 */
namespace TlvLib.WeltaRia
{
    using System;
    using System.Collections.Concurrent;
    using System.IO;
    using System.Threading;
    using MiscUtil;
    using NLog;

    internal class SendHandler
    {
        private readonly ConcurrentDictionary<uint, CarInfo> _carInfosHistory;
        /// <summary>
        /// The constructor replaces this initializer with the caller's collection, so producer and
        /// sender share one queue.
        /// </summary>
        private readonly BlockingCollection<CarInfo> _carInfosToBeSend = new BlockingCollection<CarInfo>();

        public event EventHandler ConnectionClosed;

        public event EventHandler<EventArgs<Exception>> ErrorOccurred;
        public void OnErrorOccurred(EventArgs<Exception> e)
        {
            var handler = ErrorOccurred;
            if (handler != null) handler(this, e);
        }

        public void OnConnectionClosed(EventArgs e)
        {
            var handler = ConnectionClosed;
            if (handler != null) handler(this, e);
        }

        Logger _logger = LogManager.GetCurrentClassLogger();
        private Stream _stream;
        private bool _started;
        private CancellationTokenSource _cts;
        private Thread _thread;

        public SendHandler(ConcurrentDictionary<uint, CarInfo> carInfos, BlockingCollection<CarInfo> carInfosToBeSend)
        {
            if (carInfos == null)
            {
                throw new ArgumentNullException("carInfos");
            }
            _carInfosHistory = carInfos;
            _carInfosToBeSend = carInfosToBeSend;
        }

        public void Start(Stream stream)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }
            _stream = stream;

            if (_thread == null)
            {
                _cts = new CancellationTokenSource();
                _thread = new Thread(Worker) { IsBackground = true };
                _thread.Start();
                _started = true;
            }
        }

        /// <summary>
        /// Only sets the token; the worker sees it at the top of its next pass, after any blocking
        /// write or the 3-second sleep.
        /// </summary>
        public void Stop()
        {
            if (_cts != null)
            {
                _cts.Cancel();
            }
        }

        private void Worker(object state)
        {
            DateTime lastActiveTime = DateTime.Now;
            while (true)
            {
                if (_cts.IsCancellationRequested)
                {
                    return;
                }
                try
                {
                    // 先发送时间同步
                    SendTimeSync();

                    // 发送心跳
                    SendHeartBeat();
                    // Every pass refreshes this after its heartbeat, so the idle check below
                    // measures only the time spent within the current pass.
                    lastActiveTime = DateTime.Now;

                    // read something
                    // send car info packet, if anything read out to be send.
                    CarInfo carInfo;
                    // TryTake does not block. With an empty queue, the 3-second sleep paces the
                    // loop, so an idle link still sends a time sync and a heartbeat about every 3
                    // seconds.
                    if (_carInfosToBeSend.TryTake(out carInfo))
                    {
                        TvPacket dataReportPacket;
                        try
                        {
                            // A record that cannot be packed is logged and dropped. Examples are a
                            // null field, a null TXLJs, or a KKBH longer than 18 bytes. continue
                            // then skips the idle check for this pass.
                            dataReportPacket = TvPacketFactory.CreateDataReportPacket(carInfo);
                            var msg = string.Format("发送车牌SN:{0}" , carInfo.SN);
                            _logger.Info(msg);
                        }
                        catch (Exception ex)
                        {
                            _logger.ErrorException("组装数据上报包出现错误, 该数据包被丢弃", ex);
                            continue;
                        }
                        try
                        {
                            TlvWriter.Write(_stream, dataReportPacket);
                        }
                        catch (IOException)
                        {
                            // The record goes to the back of the queue, and the exception is
                            // rethrown so the outer handler ends the worker.
                            _carInfosToBeSend.Add(carInfo);
                            throw;
                        }
                        lastActiveTime = DateTime.Now;
                        // The record is added to the history only after the write succeeds; TryAdd
                        // keeps an existing entry with the same SN.
                        _carInfosHistory.TryAdd(carInfo.SN, carInfo);
                    }
                    else
                    {
                        Thread.Sleep(3000);
                    }

                    // 发送心跳
                    var now = DateTime.Now;
                    if (IsIdleEnough(now, lastActiveTime))
                    {
                        _logger.Info(string.Format("发送心跳 @ {0}thread id: {1}",  now,Thread.CurrentThread.ManagedThreadId));
                        SendHeartBeat();
                        lastActiveTime = now;
                    }
                }
                catch (IOException ex)
                {
                    _logger.ErrorException("发送数据包出现io异常, 可能连接已经中断", ex);
                    break;
                }
                catch (Exception ex)
                {
                    _logger.ErrorException("发送数据包出现异常", ex);
                    OnErrorOccurred(new EventArgs<Exception>(ex));
                }
            }
        }

        /// <summary>
        /// The threshold is 30 seconds inclusive; for example, 10:00:00 to 10:00:30 gives exactly
        /// 30 seconds and returns true.
        /// </summary>
        private bool IsIdleEnough(DateTime now, DateTime lastActiveTime)
        {
            var diff = now - lastActiveTime;
            var idleTime = TimeSpan.FromMinutes(0.5);

            return diff >= idleTime;
        }

        private void SendHeartBeat()
        {
            var packet = TvPacketFactory.CreateHeartBeatPacket();
            TlvWriter.Write(_stream, packet);
        }

        private void SendTimeSync()
        {
            var packet = TvPacketFactory.CreateTimeSyncPacket();
            TlvWriter.Write(_stream, packet);
        }
    }
}
