namespace HeadExtension.Core.Protobuf
{
    /// <summary>
    /// Wire values of pb_TalkStatus.status; TalkIntentStatus has the same values.
    /// </summary>
    public enum IntentStatus
    {
        Unknown = 0,
        Inactive = 1,
        Active = 2,
        Inhibited = 3,
        Queued = 4
    }
}
