/*
 * Message id constants and a new-packet event delegate.
 */
namespace TlvLib
{
    public delegate void NewPacketEventHandler(object sender, NewPacketEventArgs args);

    public static class PacketType
    {
         public const int LicensePlateInfo = 1000;
         /// <summary>
         /// Same value as LicensePlateInfo, so the id alone cannot tell the acknowledgement apart.
         /// </summary>
         public const int LicensePlateInfoAck = 1000;
         public const int HeartBeat = 1004;
         public const int TimeSync = 1007;
         public const int CameraStatusReport = 1003;
    }
}
