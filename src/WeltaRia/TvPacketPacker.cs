/*
 * Declares an internal class that has no members.
 */
namespace TlvLib.WeltaRia
{
    internal class TvPacketPacker
    {
    }
}
