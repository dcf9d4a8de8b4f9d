namespace HeadExtension.Core.Services.CallMessages
{
    /// <summary>
    /// SIP status codes a call session reports.
    /// </summary>
    public enum SipStatusCode
    {
        Ringing = 180,
        SessionInProgress = 183,
        Ok = 200
    }
}
