namespace HeadExtension.Core.Rtp
{
    /// <summary>
    /// G.711 at 8 kHz in packets of 20 ms.
    /// </summary>
    public class RtpAudioSettings
    {
        public int SampleRate { get; } = 8000;

        public int SamplesPerPacket { get; } = 160;
    }
}
