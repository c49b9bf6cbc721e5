/*
 * Supplies protocol-wide settings: UTF-8 for text, big-endian order for numbers, static identifier
 * strings, and the access code sent in registration and data report packets.
 */
namespace TlvLib.WeltaRia
{
    using MiscUtil.Conversion;
    using System.Text;

    public class Configuration
    {
        public static Encoding TextEncoding
        {
            get { return Encoding.UTF8; }
        }

        public static EndianBitConverter EndianBitConverter
        {
            get { return EndianBitConverter.Big; }
        }

        public static string FXBH = "5113010001"; // Direction.FXBH
        public static string KKBH = "511301101070018004"; // IpcInfo.KKBH
        public static string SBBH = "511300000000000402"; // Device.SBBH
        public static string AccessCode = "YOUR_ACCESS_CODE"; // access code
    }
}
