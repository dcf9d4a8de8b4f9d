/*
 * Whether a Talk message starts or ends transmitting.
 */
namespace HeadExtension.Core.Services.CallMessages
{
    public enum TalkType
    {
        Start,
        End
    }
}
