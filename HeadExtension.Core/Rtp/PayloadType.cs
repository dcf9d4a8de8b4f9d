namespace HeadExtension.Core.Rtp
{
    /// <summary>
    /// RTP payload types (RFC 3551).
    /// </summary>
    public enum PayloadType
    {
        PCMU = 0,
    }
}
