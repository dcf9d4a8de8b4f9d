namespace HeadExtension.Core.Services.CallMessages
{
    /// <summary>
    /// Starts or ends talking; SsrcIdentifier names the outgoing RTP stream.
    /// </summary>
    public class Talk : Message
    {
        public TalkType TalkType { get; set; }
        public uint SsrcIdentifier { get; set; }
    }
}
