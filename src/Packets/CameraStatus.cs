namespace TlvLib.Packets {
    /// <summary>
    /// DetectMethod and StateCode are each filled from one unsigned byte, so the parser yields
    /// values 0 to 255 only.
    /// </summary>
    public class CameraStatus {
        /// <summary>
        /// 站点ID
        /// </summary>
        public string StationId { get; set; }

        /// <summary>
        /// 方向编号
        /// </summary>
        public string DirectionNo { get; set; }

        /// <summary>
        /// 摄像机ID
        /// </summary>
        public int CameraId { get; set; }

        /// <summary>
        /// 摄像机IP地址
        /// </summary>
        public string Ip { get; set; }

        /// <summary>
        /// 检测方式
        /// </summary>
        public int DetectMethod { get; set; }

        /// <summary>
        /// -1：摄像机不可用 0：正常 1:车辆不存在 2：车辆方向不符 3：超速 4：闯红灯 
        /// 5/6：车辆消失时间太长未被触发 7：车辆进入太短，时间太快 8：车辆出入时
        /// 间太长，太慢 9：处理单元错位
        /// </summary>
        public int StateCode { get; set; }
    }
}
