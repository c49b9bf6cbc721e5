namespace TlvLib.WeltaRia.Packet
{
    /// <summary>
    /// Decoded registration answer. Ip and Port must be present only when the result code is 1;
    /// FailReason is read whatever the result.
    /// </summary>
    internal class RegistrationReply
    {
        /// <summary>
        /// 是否接入成功, 2011-11 更新， 区分 1 成功 2 互助接入 3 失败，而succeed属性
        /// 的意思是能连接后台进入工作状态， 也就是success/mutual 都为 true
        /// </summary>
        public bool Succeed { get; set; }

        /// <summary>
        /// access code
        /// </summary>
        public string AccessCode { get; set; }

        /// <summary>
        /// ip address for next connection
        /// </summary>
        public string Ip { get; set; }

        /// <summary>
        /// port for next connection
        /// </summary>
        public int Port { get; set; }

        /// <summary>
        /// fail reason
        /// </summary>
        public int FailReason { get; set; }
    }
}
