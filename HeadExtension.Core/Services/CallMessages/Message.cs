namespace HeadExtension.Core.Services.CallMessages
{
    /// <summary>
    /// A call-control message sent to the radio.
    /// </summary>
    public abstract class Message
    {
    }
}
