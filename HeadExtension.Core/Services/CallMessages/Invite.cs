namespace HeadExtension.Core.Services.CallMessages
{
    /// <summary>
    /// A call session reported by the radio, with both ends' addresses.
    /// </summary>
    public class Invite
    {
        public Address DestinationAddress { get; set; }
        public Address SourceAddress { get; set; }
        public bool OriginatedLocally { get; set; }
        public bool NeedsAccepting { get; set; }
    }
}
