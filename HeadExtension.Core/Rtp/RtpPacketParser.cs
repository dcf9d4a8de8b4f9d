using System;
using System.Buffers.Binary;

namespace HeadExtension.Core.Rtp
{
    /// <summary>
    /// Reads and writes the RTP header of RFC 3550, 5.1, in network byte order.
    /// </summary>
    public class RtpPacketParser : IRtpPacketParser
    {
        private const int FixedHeaderLength = 12;

        /// <summary>
        /// A header extension is skipped and padding is cut off the payload. into.Payload is not
        /// written, so a reused packet costs no allocation.
        /// </summary>
        public Span<byte> Parse(Span<byte> packet, RtpPacket into)
        {
            into.Version = packet[0] >> 6;
            into.Padding = (packet[0] & 0x20) != 0;
            into.ExtensionPresent = (packet[0] & 0x10) != 0;
            into.CsrcCount = packet[0] & 0x0F;
            into.Marker = (packet[1] & 0x80) != 0;
            into.PayloadType = (PayloadType)(packet[1] & 0x7F);
            into.SequenceNumber = BinaryPrimitives.ReadUInt16BigEndian(packet.Slice(2));
            into.TimeStamp = BinaryPrimitives.ReadUInt32BigEndian(packet.Slice(4));
            into.SsrcIdentifier = BinaryPrimitives.ReadUInt32BigEndian(packet.Slice(8));

            if (into.CsrcIdentifiers == null || into.CsrcIdentifiers.Length != into.CsrcCount)
            {
                into.CsrcIdentifiers = new uint[into.CsrcCount];
            }

            var offset = FixedHeaderLength;
            for (var i = 0; i < into.CsrcCount; i++)
            {
                into.CsrcIdentifiers[i] = BinaryPrimitives.ReadUInt32BigEndian(packet.Slice(offset));
                offset += 4;
            }

            // The extension is a 16-bit profile, a 16-bit length in 32-bit words, then the words.
            if (into.ExtensionPresent)
            {
                offset += 4 + 4 * BinaryPrimitives.ReadUInt16BigEndian(packet.Slice(offset + 2));
            }

            // The last padding byte counts the padding bytes, itself included.
            var end = into.Padding ? packet.Length - packet[packet.Length - 1] : packet.Length;

            return packet.Slice(offset, end - offset);
        }

        /// <summary>
        /// Writes CsrcCount identifiers and the whole payload; no extension or padding bytes are
        /// added for the flags.
        /// </summary>
        public byte[] ToBytes(RtpPacket packet)
        {
            var offset = FixedHeaderLength + 4 * packet.CsrcCount;
            var bytes = new byte[offset + packet.Payload.Length];

            bytes[0] = (byte)((packet.Version << 6)
                | (packet.Padding ? 0x20 : 0)
                | (packet.ExtensionPresent ? 0x10 : 0)
                | (packet.CsrcCount & 0x0F));
            bytes[1] = (byte)((packet.Marker ? 0x80 : 0) | ((int)packet.PayloadType & 0x7F));
            BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(2), packet.SequenceNumber);
            BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(4), packet.TimeStamp);
            BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(8), packet.SsrcIdentifier);

            for (var i = 0; i < packet.CsrcCount; i++)
            {
                BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(FixedHeaderLength + 4 * i), packet.CsrcIdentifiers[i]);
            }

            packet.Payload.CopyTo(bytes, offset);

            return bytes;
        }
    }
}
