namespace HeadExtension.Core.Rtp
{
    /// <summary>
    /// One received packet: its header and its samples, decoded in place. Entries are pooled and
    /// reused.
    /// </summary>
    public class JitterBufferEntry
    {
        public JitterBufferEntry(RtpAudioSettings rtpAudioSettings)
        {
            DecodedAudio = new short[rtpAudioSettings.SamplesPerPacket];
        }

        public short[] DecodedAudio { get; }

        public RtpPacket Packet { get; } = new RtpPacket();
    }
}
