/*
 * Holds one RTP packet's header fields and payload; RtpPacketParser fills it from bytes and writes
 * it back out.
 */
namespace HeadExtension.Core.Rtp
{
    /// <summary>
    /// The fields of an RTP header (RFC 3550, 5.1) and the payload.
    /// </summary>
    public class RtpPacket
    {
        public int Version { get; set; }

        public bool Padding { get; set; }

        public bool ExtensionPresent { get; set; }

        /// <summary>
        /// ToBytes writes this many CsrcIdentifiers; Parse resizes CsrcIdentifiers to match it.
        /// </summary>
        public int CsrcCount { get; set; }

        public bool Marker { get; set; }

        public PayloadType PayloadType { get; set; }

        public ushort SequenceNumber { get; set; }

        public uint TimeStamp { get; set; }

        public uint SsrcIdentifier { get; set; }

        public uint[] CsrcIdentifiers { get; set; }

        /// <summary>
        /// Parse leaves this untouched; ToBytes copies all of it after the header.
        /// </summary>
        public byte[] Payload { get; set; }
    }
}
