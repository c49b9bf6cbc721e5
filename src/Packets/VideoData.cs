/*
 * Protobuf-serializable video clip holding start and end times, a format string and the raw bytes.
 */
using System;
using ProtoBuf;

namespace TlvLib.Packets {
    [ProtoContract]
    public class VideoData {
        [ProtoMember(1)]
        public DateTime Begin;

        [ProtoMember(2)]
        public DateTime End;

        [ProtoMember(3)]
        public string Format;

        [ProtoMember(4)]
        public byte[] Data;
    }
}
