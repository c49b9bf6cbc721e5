/*
 * Builds packet bodies for each request type and leaves framing to TlvWriter. Registration carries
 * the access code in a 32-byte field. Heartbeat, time sync and unregister carry small fixed
 * values. The data report lays a vehicle record out as fixed-width fields, so every report body it
 * builds has the same length.
 */
namespace TlvLib.WeltaRia
{
    using System;
    using System.IO;

    internal class TvPacketFactory
    {
        public static TvPacket CreateRegistrationPacket()
        {
            // A null or empty access code throws before anything is sent.
            if (string.IsNullOrEmpty(Configuration.AccessCode))
            {
                throw new Exception("系统接入码为空");
            }
            // 0x20 gives a 32-byte space-padded field; a code longer than 32 UTF-8 bytes makes
            // GetBytes throw ArgumentException.
            var value = Helper.GetBytes(Configuration.AccessCode, 0x20);
            return new TvPacket { Type = PacketType.Registration, Value = value };
        }

        public static TvPacket CreateHeartBeatPacket()
        {
            var buffer = Configuration.EndianBitConverter.GetBytes(ProtocolConstant.HeartBeat);
            return new TvPacket { Type = PacketType.HeartBeat, Value = buffer };
        }

        public static TvPacket CreateTimeSyncPacket()
        {
            var buffer = Configuration.EndianBitConverter.GetBytes((short)1);
            return new TvPacket { Type = PacketType.TimeSync, Value = buffer };
        }

        public static TvPacket CreateDataReportPacket(CarInfo carInfo)
        {
            var ms = new MemoryStream();

            var buffer = Helper.GetBytes(Configuration.AccessCode, 0x20);
            Helper.WriteAllBytes(ms, buffer);

            /*
             *  编号	    SN	Uint32	包的序列号，随机数或连续序列号都可，后台需要标识原返回区分不同的请求，因此需确保不要重复。
             *   */
            buffer = Configuration.EndianBitConverter.GetBytes(carInfo.SN);
            Helper.WriteAllBytes(ms, buffer);

            // 卡口编号, 最大长度为18字节
            buffer = Helper.GetBytes(carInfo.KKBH, 18);
            Helper.WriteAllBytes(ms, buffer);

            // 车道编号 路口/虚拟卡口的直接生成（1~6）
            /*
             *  编号 CDBH char[2] ===  后台目前没必要这个字段,填2  或者不填
             */
            buffer = Helper.GetBytes(carInfo.CDBH, 2);
            Helper.WriteAllBytes(ms, buffer);

            // 方向编号
            buffer = Helper.GetBytes(carInfo.FXBH, 10);
            Helper.WriteAllBytes(ms, buffer);

            // 设备编码
            buffer = Helper.GetBytes(carInfo.SBBH, 18);
            Helper.WriteAllBytes(ms, buffer);

            // 车头号牌，最大长度18byte
            buffer = Helper.GetBytes(carInfo.CTHPHM, 18);
            Helper.WriteAllBytes(ms, buffer);

            // byte[26]: 车尾号牌 + 车辆类型 + 车辆品牌
            buffer = new byte[26];
            Helper.WriteAllBytes(ms, buffer);


            // 车车头号牌颜色, num, 车辆速度(2byte, m/h)
            buffer = Helper.GetBytes("3", 2);
            Helper.WriteAllBytes(ms, buffer);

            buffer = new byte[50];
            Helper.WriteAllBytes(ms, buffer);

            // 抓拍时间
            string captureTime = carInfo.JGSJ.ToString(ProtocolConstant.TimeFormat);
            buffer = Helper.GetBytes(captureTime, 24);
            Helper.WriteAllBytes(ms, buffer);

            // 28个字节的保留字段
            buffer = new byte[28];
            Helper.WriteAllBytes(ms, buffer);

            // txlj_num  (序列化后2个字节)
            buffer = Config.EndianBitConverter.GetBytes((short)carInfo.TXLJs.Length);
            Helper.WriteAllBytes(ms, buffer);

            // 不管txlj有多少路径， 只发送前5个，并且每个都是300字节，总共1500个字节，保证发送的报文长度是一致的
            for (int i = 0; i < 5; i++)
            {
                // Missing or empty entries become 300 zero bytes; for example, two paths give two
                // space-padded fields followed by three zeroed ones.
                if (i < carInfo.TXLJs.Length && !string.IsNullOrEmpty(carInfo.TXLJs[i]))
                {
                    // 拷贝图片路径
                    buffer = Helper.GetBytes(carInfo.TXLJs[i], 300);
                    Helper.WriteAllBytes(ms, buffer);
                }
                else
                {
                    // 无需拷贝， 拷贝空字符串到包中
                    buffer = new byte[300];
                    Helper.WriteAllBytes(ms, buffer);
                }
            }

            // Every body built here is 1734 bytes: 32+4+18+2+10+18+18+26+2+50+24+28+2+1500.
            buffer = ms.ToArray();
            ms.Dispose();
            return new TvPacket { Type = PacketType.DataReport, Value = buffer };
        }

        private void WriteAllBytes(Stream stream, byte[] buffer)
        {
            stream.Write(buffer, 0, buffer.Length);
        }

        public static TvPacket CreateUnregisterPacket()
        {
            // The unregister body is the same short 1 as time sync; only Type tells them apart.
            var buffer = Configuration.EndianBitConverter.GetBytes((short)1);
            return new TvPacket { Type = PacketType.UnRegist, Value = buffer };
        }
    }
}
