namespace HeadExtension.Core.Services
{
    /// <summary>
    /// The views the view models navigate to.
    /// </summary>
    public enum ViewId
    {
        IndividualCallView,
        CallNotificationView,
        EmergencyView,
        PttView
    }
}
