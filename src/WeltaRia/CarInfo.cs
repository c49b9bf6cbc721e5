/*
 * Holds one vehicle record to report and stamps each new instance with a serial number that
 * survives restarts. The static constructor opens sn.log in the working directory and reads its
 * first line as the last number issued. It falls back to 0 when the file is empty or the line
 * doesn't parse. Each constructor call increments this one process-wide counter and rewrites it at
 * the start of the file.
 */
namespace TlvLib.WeltaRia
{
    using System;
    using System.IO;

    public class CarInfo
    {
        private static readonly TextWriter writer;
        private static readonly TextReader reader;
        private static FileStream fs;

        static CarInfo()
        {
            var name = "sn.log";
            fs = File.Open(name, FileMode.OpenOrCreate);
            writer = new StreamWriter(fs);
            reader = new StreamReader(fs);

            var s = reader.ReadLine();
            uint.TryParse((s ?? "0"), out _sn);
        }

        public CarInfo()
        {
            SN = GetNextSN();
        }

        private static uint _sn;
        public uint SN;

        private static uint GetNextSN()
        {
            var result = ++_sn;
            // When the increment reaches uint.MaxValue, the value returned and saved is 0 instead.
            if (result == uint.MaxValue)
            {
                result = 0;
            }
            PersistSn(result);
            return result;
        }

        private static void PersistSn(uint sn)
        {
            // Seeking to the start overwrites the old number rather than appending, so ReadLine at
            // the next start gets the latest one.
            fs.Seek(0, SeekOrigin.Begin);
            writer.WriteLine(sn);
            writer.Flush();
        }

        public string KKBH; // * < 卡口编号
        public string CDBH; // * < 车道编号
        public string FXBH; // * < 方向编号
        public string SBBH; // * < 设备编码
        public string CTHPHM; // * < 车头号牌号码
        public string HPYZ; // * < 号牌颜色0123456  无、蓝、黄、黑、白、绿
        public DateTime JGSJ; // * < 抓拍时间
        public string[] TXLJs; // * < 图像存储的URL数组;
        public ushort CTHPYS; // * < 车头车牌颜色 号牌颜色 0123456  无、蓝、黄、黑、白、绿
        public double CLSD; // * < 车辆速度, 单位为KM/H，无速度时填0 double
    }
}
