namespace HeadExtension.Core.Services.CallMessages
{
    /// <summary>
    /// Leaves the current call.
    /// </summary>
    public class Bye : Message
    {
    }
}
