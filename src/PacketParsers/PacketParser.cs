/*
 * Turns the payload of a license plate info packet into a LicensePlateInfo object. An
 * EndianBinaryReader using Config.EndianBitConverter walks the payload once, front to back. It
 * reads fixed-width text fields, integers and times first, then a count of image records and a
 * count of video records, each record carrying its own length. A bad image length, too many videos
 * or a bad video length throws FormatException and discards the whole packet.
 */
namespace TlvLib.PacketParsers
{
    using System;
    using System.IO;
    using MiscUtil.Conversion;
    using MiscUtil.IO;
    using TlvLib.Packets;

    public class PacketParser : PacketParserBase, IPacketParser
    {
        /// <summary>
        /// Only MessageId is checked; the payload is not inspected until Parse.
        /// </summary>
        public override bool CanParse(RawPacket packet)
        {
            return packet.MessageId == PacketType.LicensePlateInfo;
        }


        public override object Parse(RawPacket packet)
        {
            var buffer = packet.Payload;
            // Fields have no tags, so their order and widths must match the sender byte for byte;
            // one wrong width misaligns every field read after it.
            var ms = new MemoryStream(buffer);
            var reader = new EndianBinaryReader(Config.EndianBitConverter, ms);

            #region 基本信息

            // 生产厂商，32字节,
            byte[] b = reader.ReadBytes(32);
            int i = CountNonZero(b);
            string monitorId = AsciiEncoding.GetString(b, 0, i);

            // 方向编号, "1" represents toward device; "2" represents backward device.
            b = reader.ReadBytes(8);
            i = CountNonZero(b);
            string direction = AsciiEncoding.GetString(b, 0, i);

            // 相机号, 房间里用户自己定义的，可能会变的编号
            int cameraNo = reader.ReadInt32();

            // 路口编号 !!! 该字段为设备编号, 当前没有标准， 我们用来做路号用吧
            int roadNo = reader.ReadInt32();

            // 车牌编号，16个字节
            b = reader.ReadBytes(16);
            i = CountNonZero(b);
            // Unlike the ASCII fields around it, the plate is decoded as GBK so plate text can
            // carry characters outside ASCII.
            string plateNo = GbkEncoding.GetString(b, 0, i);

            // 车牌位置，4*4=16个字节 x,y ,宽， 高
            int left = reader.ReadInt32();
            int top = reader.ReadInt32();
            int width = reader.ReadInt32();
            int height = reader.ReadInt32();

            // 车牌识别置信度
            int confidence = reader.ReadInt32();

            // 车牌颜色
            short plateColor = reader.ReadInt16();

            // 车辆类型
            short carType = reader.ReadInt16();

            // 测速方法， 保留2个字节
            reader.ReadInt16();

            // 测速方向检测方法， 0 grb低栅架, 1为红外线，2为车重
            byte detectMethod = reader.ReadByte();

            // 违法标识， 1代表违法
            byte violationFlag = reader.ReadByte();

            // 红灯启亮时间: 年月日时分秒 总共8个字节
            DateTime redLightBeginTime = ReadTime(reader);

            // 违法类型，默认超速
            b = reader.ReadBytes(32);
            i = CountNonZero(b);
            string violation = AsciiEncoding.GetString(b, 0, i);

            // 速度
            int speed = reader.ReadInt32();

            // 限速
            int speedLimit = reader.ReadInt32();

            // 包编号，64个字节
            b = reader.ReadBytes(64);
            i = CountNonZero(b);
            string packetId = AsciiEncoding.GetString(b, 0, i);

            #endregion 基本信息

            #region 图片信息

            // 有多少次预处理图片回传， 每一张预处理图片也带自己的标识信息,
            // 每一张预处理图片的标识信息与第一次完全相同
            short images = reader.ReadInt16();

            // A zero count only logs and yields an empty array. A negative count also logs, but
            // then array creation throws OverflowException.
            if (images <= 0)
            {
                // 无车牌图片，只记录警告
                string warn = string.Format("警告，车牌图片数目为 {0}", images);
                Log(warn);
            }
            ImageData[] imagesToPush = new ImageData[images];
            for (int j = 0; j < images; j++)
            {
                var captureTime = ReadTime(reader);
                int length = reader.ReadInt32();

                // Each image must be 1 to MaxPacketSize bytes long; one bad length rejects the
                // whole packet, not just that image.
                if (length <= 0 || length > Constants.MaxPacketSize)
                {
                    string warn = "警告， 图片数据长度为 " + length;
                    Log(warn);
                    throw new FormatException("图片长度非法");
                }
                byte[] imagebuffer = reader.ReadBytes(length);

                imagesToPush[j] = new ImageData
                {
                    CaptureTime = captureTime,
                    ImageBuffer = imagebuffer
                };
            }

            #endregion 图片信息

            #region 视频信息

            // The count is an unsigned byte, so this check rejects any count above 10; zero gives
            // an empty video array.
            byte videos = reader.ReadByte();
            if (videos < 0 || videos > 10)
            {
                string warn = string.Format("警告，视频数目非法({0})，丢弃该数据", videos);
                Log(warn);
                throw new FormatException("视频数目非法，丢弃数据");
            }

            VideoData[] videosToPush = new VideoData[videos];
            for (int j = 0; j < videos; j++)
            {
                DateTime captureBeginTime = ReadTime(reader);
                DateTime captureEndTime = ReadTime(reader);
                // The format name is a 5-byte text field that follows the begin and end times.
                b = reader.ReadBytes(5);
                i = CountNonZero(b);
                string format = AsciiEncoding.GetString(b, 0, i);

                uint length = reader.ReadUInt32();
                // The length is unsigned, so only the upper bound is checked; a zero-length video
                // is accepted, unlike images.
                if (length > Constants.MaxPacketSize)
                {
                    string error = "视频长度非法，长度为" + length;
                    Log(error);
                    throw new FormatException("视频长度非法");
                }

                byte[] videobuffer = reader.ReadBytes((int)length);
                var videoData = new VideoData();
                videoData.Begin = captureBeginTime;
                videoData.End = captureEndTime;
                videoData.Format = format;
                videoData.Data = videobuffer;

                videosToPush[j] = videoData;
            }

            #endregion 视频信息

            // IsViolation is true only when the flag is exactly 1. TimeStamp is the local clock at
            // parse time, not a value read from the payload.
            return new LicensePlateInfo
            {
                // 基本信息
                CameraNo = cameraNo,
                // 车牌识别置信度
                Confidence = confidence,
                // 测速方向检测方法
                DetectMethod = detectMethod,
                // 方向
                Direction = direction,
                // 检测结果是否违章 1 - 违章， 0 - 不违章
                IsViolation = violationFlag == 1,
                // 车辆类型
                CarType = carType,
                // 所有的预处理图片
                Images = imagesToPush,
                // 生产厂商
                MonitorId = monitorId,
                // 车牌号
                PlateNo = plateNo,
                // 车牌颜色 "0123456  无、蓝、黄、黑、白、绿"
                PlateColor = plateColor,
                // 车牌位置
                PlatePosition = new Rect(left, top, width, height),
                // 红灯启亮时间
                RedLightBeginTime = redLightBeginTime,
                // 路段编号 !!! 与实际协议不符，保留这个字段，不同设备号后台另一个字段鉴别而已
                RoadNo = roadNo,
                // 包编号
                PacketId = packetId,
                // 车速
                Speed = speed,
                // 限速速度
                SpeedLimit = speedLimit,
                // 违章类型
                ViolationType = violation,
                // 视频数据
                Videos = videosToPush,
                // 结果生成时间
                TimeStamp = DateTime.Now
            };
        }
    }
}
