/*
 * Read-only settings. RemoteAppInjection maps IPreferences onto the IEditablePreferences
 * singleton, so reads here see that object's values.
 */
namespace HeadExtension.Core.Services
{
    /// <summary>
    /// The app's settings, read-only.
    /// </summary>
    public interface IPreferences
    {
        string DeviceName { get; }
        int InactivityTimeout { get; }
        string RadioIPAddress { get; }
        bool UseSpeakerphone { get; }
        bool UseGatewayIPAddress { get; }
        bool BackgroundOperationEnabled { get; }
        bool SilentMode { get; }
    }
}
