/*
 * Event arguments carrying one parsed packet, typed as object, so subscribers must cast it.
 */
using System;

namespace TlvLib {
    public class NewPacketEventArgs: EventArgs {
        public object Packet { get; set; }

        public NewPacketEventArgs(object packet) {
            Packet = packet;
        }
    }
}
