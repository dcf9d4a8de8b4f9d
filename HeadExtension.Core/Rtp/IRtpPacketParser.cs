using System;

namespace HeadExtension.Core.Rtp
{
    public interface IRtpPacketParser
    {
        /// <summary>
        /// Reads the header of packet into into and returns the payload, a slice of packet.
        /// </summary>
        Span<byte> Parse(Span<byte> packet, RtpPacket into);

        byte[] ToBytes(RtpPacket packet);
    }
}
