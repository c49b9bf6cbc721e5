/*
 * Runs a background thread that reads framed replies from the server stream and acts on them. A
 * successful data report reply removes the matching record from the SN-keyed dictionary passed in.
 * A failed one is only logged, with lane and plate when the record is still present. A time sync
 * reply sets the Windows system clock through SetSystemTime. An IOException while reading ends the
 * thread and raises ConnectionClosed; an error while handling one packet raises ErrorOccurred, and
 * the loop goes on.
 */
namespace TlvLib.WeltaRia
{
    using System;
    using System.Collections.Concurrent;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Threading;
    using MiscUtil;
    using NLog;
    using TlvLib.WeltaRia.Packet;
    using TlvLib.WeltaRia.Unpacker;

    internal class ReceiveHandler
    {
        private readonly ConcurrentDictionary<uint, CarInfo> _carInfos;
        private Stream _stream;
        private Thread _thread;
        private CancellationTokenSource _cts;

        /// <summary>
        /// SetSystemTime takes UTC, which is why the received time is passed through
        /// ToUniversalTime before the call.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool SetSystemTime(ref SYSTEMTIME st);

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

        /// <summary>
        /// Field order and the short widths follow the Win32 SYSTEMTIME layout; reordering them
        /// would scramble the date the interop call receives.
        /// </summary>
        public struct SYSTEMTIME
        {
            public short wYear;
            public short wMonth;
            public short wDayOfWeek;
            public short wDay;
            public short wHour;
            public short wMinute;
            public short wSecond;
            public short wMilliseconds;
        }

        private Logger _logger = LogManager.GetCurrentClassLogger();

        public ReceiveHandler(ConcurrentDictionary<uint, CarInfo> carInfos)
        {
            if (carInfos == null)
            {
                throw new ArgumentNullException("carInfos");
            }
            _carInfos = carInfos;
        }

        /// <summary>
        /// The stream is replaced on every call, and the worker reads _stream on each pass. The
        /// thread itself is created only once: while _thread is set, a worker that has already
        /// exited is not started again.
        /// </summary>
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
            }
        }

        /// <summary>
        /// Cancellation is checked only at the top of the loop, so a worker blocked in
        /// TlvReader.Read stays there until data arrives or the stream fails.
        /// </summary>
        public void Stop()
        {
            if (_cts != null)
            {
                _cts.Cancel();
            }
        }

        private void Worker(object o)
        {
            while (true)
            {
                if (_cts.IsCancellationRequested)
                {
                    return;
                }
                byte[] buffer;

                try
                {
                    // The returned buffer begins with the two-byte type and six version bytes, so
                    // the unpackers find the body at offset 8.
                    buffer = TlvReader.Read(_stream);
                }
                catch (IOException ex)
                {
                    _logger.ErrorException("接收数据出现异常， 连接可能已经关闭", ex);
                    OnConnectionClosed(EventArgs.Empty);
                    break;
                }

                try
                {
                    DataReportReply reply;
                    DateTime now;

                    // Each buffer is tried as a data report reply first, then as a time sync
                    // reply; any other type is ignored without logging.
                    if (DataReportReplyUnpacker.TryUnpack(buffer, out reply))
                    {
                        if (reply.Result == DataReportResult.Success)
                        {
                            _logger.Info("车牌SN:{0}发送成功", reply.SN);
                            RemoveHistoryCarInfo(reply.SN);
                        }
                        else
                        {
                            CarInfo carInfo;
                            string failureMsg = "车牌发送失败";
                            // TryGetValue tolerates an SN that is no longer, or never was, in the
                            // dictionary; the message then lacks lane and plate.
                            if (_carInfos.TryGetValue(reply.SN, out carInfo))
                            {
                                failureMsg += string.Format("CDBH:{0}, CTHP:{1}", carInfo.CDBH, carInfo.CTHPHM);
                            }
                            _logger.Info(failureMsg);
                        }
                    }
                    else if (TimeSyncReplyUnpacker.TryUnpack(buffer, out now))
                    {
                        SetDateTime(now.ToUniversalTime());
                    }
                }
                catch (Exception ex)
                {
                    _logger.ErrorException("处理包时发生异常", ex);
                    OnErrorOccurred(new EventArgs<Exception>(ex));
                }
            }
        }

        /// <summary>
        /// Only date, hour, minute and second are filled; milliseconds stay 0, so the clock is set
        /// to a whole second.
        /// </summary>
        private void SetDateTime(DateTime dateTime)
        {
            // set time from server
            var st = new SYSTEMTIME();
            st.wYear = (short)dateTime.Year;
            st.wMonth = (short)dateTime.Month;
            st.wDay = (short)dateTime.Day;

            st.wHour = (short)dateTime.Hour;
            st.wMinute = (short)dateTime.Minute;
            st.wSecond = (short)dateTime.Second;

            SetSystemTime(ref st);
        }

        private void RemoveHistoryCarInfo(uint sn)
        {
            // A reply whose SN is not in the dictionary changes nothing.
            if (_carInfos.ContainsKey(sn))
            {
                CarInfo val;
                _carInfos.TryRemove(sn, out val);
            }
        }
    }
}
