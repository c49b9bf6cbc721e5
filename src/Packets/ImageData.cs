/*
 * Protobuf-serializable image with its capture time, carried in a LicensePlateInfo's Images array.
 */
using System;
using ProtoBuf;

namespace TlvLib.Packets {
    [ProtoContract]
    public class ImageData {
        [ProtoMember(1)]
        public DateTime CaptureTime;

        [ProtoMember(2)]
        public byte[] ImageBuffer;
    }
}
