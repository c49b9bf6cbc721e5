using System;
using MiscUtil.Conversion;
using MiscUtil.IO;
using ProtoBuf;

namespace TlvLib.Packets {
    /// <summary>
    /// The protobuf field numbers 1 to 19 are the wire identity. Never renumber or reuse them; new
    /// members need new numbers.
    /// </summary>
    [ProtoContract] 
    public class LicensePlateInfo {
        /// <summary>
        /// protobuf-net runs this constructor before reading, so fields missing from a message keep
        /// these non-null defaults. PacketIdKeeper concatenates MonitorId and PacketId.
        /// PlatePosition is not set here and stays null when absent.
        /// </summary>
        public LicensePlateInfo() {
            MonitorId = string.Empty;
            Direction = string.Empty;
            PlateNo = string.Empty;
            ViolationType = string.Empty;
            PacketId = string.Empty;
            Images = new ImageData[0];
            Videos = new VideoData[0];
        }
        /// <summary>
        /// 摄像机编码
        /// </summary>
        [ProtoMember(1)]
        public string MonitorId {get; set;}

        /// <summary>
        /// 摄像机编号
        /// </summary>
        [ProtoMember(2)]
        public int CameraNo { get; set; }

        /// <summary>
        /// 车道编号（区间车必须）
        /// </summary>
        [ProtoMember(3)]
        public int RoadNo { get; set; }

        /// <summary>
        /// 检测方式 1:雷达 2:线圈 3:视频
        /// </summary>
        [ProtoMember(4)]
        public int DetectMethod { get; set; }

        /// <summary>
        /// 车辆实测速度
        /// </summary>
        [ProtoMember(5)]
        public int Speed { get; set; }

        /// <summary>
        /// 车辆限速
        /// </summary>
        [ProtoMember(6)]
        public int SpeedLimit { get; set; }

        /// <summary>
        /// 方向编码(来向方向编码（摄像机本身通讯参数，如J01-西向东, J09-南向北)
        /// </summary>
        [ProtoMember(7)]
        public string Direction { get; set; }
        /// <summary>
        /// 车辆类型
        /// </summary>
        [ProtoMember(8)]
        public int CarType { get; set; }

        /// <summary>
        /// 车牌号
        /// </summary>
        [ProtoMember(9)]
        public string PlateNo { get; set; }

        /// <summary>
        /// 1-蓝牌 ，2-黄牌， 3-黑牌，4-白牌
        /// </summary>
        [ProtoMember(10)]
        public int PlateColor { get; set; }

        /// <summary>
        /// 视频中车牌位置坐标
        /// </summary>
        [ProtoMember(11)]
        public Rect PlatePosition { get; set; }

        /// <summary>
        /// 可信度
        /// </summary>
        [ProtoMember(12)]
        public int Confidence { get; set; }

        /// <summary>
        /// 是否疑似违章
        /// </summary>
        [ProtoMember(13)]
        public bool IsViolation { get; set; }
        
        /// <summary>
        /// 违章类型
        /// </summary>
        [ProtoMember(14)]
        public string ViolationType { get; set; }

        /// <summary>
        /// 红灯开始时间
        /// </summary>
        [ProtoMember(15)]
        public DateTime RedLightBeginTime { get; set; }

        /// <summary>
        /// 包ID
        /// </summary>
        [ProtoMember(16)]
        public string PacketId { get; set; }

        /// <summary>
        /// 视频
        /// </summary>
        [ProtoMember(17)]
        public VideoData[] Videos;

        /// <summary>
        /// 图片
        /// </summary>
        [ProtoMember(18)]
        public ImageData[] Images { get; set; }

        /// <summary>
        /// Unlike the other members, Videos is a field, not a property, but it is serialized the
        /// same way.
        /// </summary>
        [ProtoMember(19)]
        public DateTime TimeStamp { get; set; }
    }
}
