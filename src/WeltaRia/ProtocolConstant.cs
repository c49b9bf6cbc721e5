/*
 * Fixed protocol values. They are the frame start and end markers, the heartbeat word sent as a
 * heartbeat body, and the version text written after the type. They also hold the capture-time
 * format and the space byte used to pad and measure text fields.
 */
namespace TlvLib.WeltaRia
{
    internal class ProtocolConstant
    {
        public static uint Tag
        {
            get
            {
                return 0x55AA66BBU;
            }
        }

        public static uint Ending
        {
            get
            {
                return 0x88AA99BBU;
            }
        }

        public static uint HeartBeat
        {
            get
            {
                return 0x11AA22BBU;
            }
        }

        public static string Ver
        {
            get { return "V2.0.0"; }
        }

        public static string TimeFormat
        {
            get { return "yyyy-MM-dd HH:mm:ss.fff"; }
        }

        public static byte StringEndingFlag
        {
            get
            {
                return 0x20;
            }
        }
    }
}
