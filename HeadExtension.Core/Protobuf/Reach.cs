namespace HeadExtension.Core.Protobuf
{
    /// <summary>
    /// Wire values of pb_CommsEndpoint.reach: one party or a group.
    /// </summary>
    public enum Reach
    {
        Unicast = 0,
        Multicast = 1
    }
}
