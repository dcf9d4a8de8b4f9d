using System;

namespace HeadExtension.Core.Services
{
    /// <summary>
    /// The settings with setters; PreferencesChanged is raised after a setting is stored.
    /// </summary>
    public interface IEditablePreferences : IPreferences
    {
        new string DeviceName { get; set; }
        new int InactivityTimeout { get; set; }
        new string RadioIPAddress { get; set; }
        new bool UseSpeakerphone { get; set; }
        new bool UseGatewayIPAddress { get; set; }
        new bool BackgroundOperationEnabled { get; set; }
        new bool SilentMode { get; set; }

        event EventHandler PreferencesChanged;
    }
}
