/*
 * Detects repeated plate reports by remembering each key, made from MonitorId followed by
 * PacketId, together with the time it first arrived. A key already present makes IsDuplicated
 * return true; otherwise the key is recorded with the current time. Every call also sweeps out
 * keys older than 30 minutes, so a repeat arriving after that window counts as new.
 */
using System;
using System.Collections.Concurrent;
using TlvLib.Packets;

namespace TlvLib {
    public static class PacketIdKeeper {
        private static readonly ConcurrentDictionary<string, DateTime> ReceivedPacket
            = new ConcurrentDictionary<string, DateTime>();

        public static bool IsDuplicated(LicensePlateInfo lpi) {
            var packetKey = lpi.MonitorId + lpi.PacketId;
            var isDuplicated = false;
            DateTime arrivalTime;
            if (ReceivedPacket.TryGetValue(packetKey, out arrivalTime)) {
                isDuplicated = true;
            } else {
                ReceivedPacket.TryAdd(packetKey, DateTime.Now);
            }
            RemoveAgedPacketId();
            return isDuplicated;
        }

        private static void RemoveAgedPacketId() {
            var now = DateTime.Now;
            var window = TimeSpan.FromMinutes(30);
            // Entries are removed while the dictionary is being enumerated; ConcurrentDictionary
            // permits this, and the enumeration does not throw.
            foreach (var item in ReceivedPacket) {
                if (now - item.Value > window) {
                    DateTime time;
                    ReceivedPacket.TryRemove(item.Key, out time);
                }
            }
        }
    }
}
