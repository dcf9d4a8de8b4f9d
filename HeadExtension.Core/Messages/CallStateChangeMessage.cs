/*
 * Message carrying the new CallState; its setter is private, so only the constructor assigns it.
 */
using HeadExtension.Core.Services;

namespace HeadExtension.Core.Messages
{
    public class CallStateChangeMessage
    {
        public CallState NewState { get; private set; }

        public CallStateChangeMessage(object sender, CallState newState)
        {
            NewState = newState;
        }
    }
}
