/*
 * Delegates for PacketReader's raw-packet and status-text events.
 */
using System;
using MiscUtil;

namespace TlvLib
{
    public delegate void RawPacketHandler(object sender, RawPacketReceivedEventArgs args);
    public delegate void StatusReportHandler(object sender, EventArgs<String> args);
}
