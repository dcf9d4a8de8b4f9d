namespace HeadExtension.Core.Services
{
    /// <summary>
    /// The radio's answer to a talk request. The values equal those of Protobuf.IntentStatus,
    /// which is cast to this type.
    /// </summary>
    public enum TalkIntentStatus
    {
        Unknown = 0,
        Inactive = 1,
        Active = 2,
        Inhibited = 3,
        Queued = 4
    }
}
