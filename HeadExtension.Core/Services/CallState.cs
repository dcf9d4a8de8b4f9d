namespace HeadExtension.Core.Services
{
    /// <summary>
    /// States of the push-to-talk session. NotConnected is the default, so a new session starts
    /// there.
    /// </summary>
    public enum CallState
    {
        NotConnected = 0,
        Idle,
        StartingCall,
        InCallIdle,
        InCallReceiving,
        InCallTransmitting,
        InCallWaitingForGoAhead,
        IncomingNeedsAnswering,
        Unknown
    }
}
