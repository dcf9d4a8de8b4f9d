/*
 * Payload-free message; its type alone signals a network change.
 */
namespace HeadExtension.Core.Messages
{
    public class NetworkChangedMessage
    {
        public NetworkChangedMessage(object sender)
        {
        }
    }
}
