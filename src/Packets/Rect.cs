/*
 * Protobuf-serializable rectangle used for a plate's position. Member numbers 1 to 4 fix its wire
 * layout.
 */
using ProtoBuf;

namespace TlvLib.Packets {
    [ProtoContract]
    public class Rect {
        [ProtoMember(1)]
        public int x;
        [ProtoMember(2)]
        public int y;
        [ProtoMember(3)]
        public int w;
        [ProtoMember(4)]
        public int h;

        /// <summary>
        /// A parameterless constructor lets the serializer create instances before it fills the
        /// fields.
        /// </summary>
        public Rect() {}
        public Rect(int x, int y, int w, int h) {
            this.x = x;
            this.y = y;
            this.w = w;
            this.h = h;
        }
    }
}
