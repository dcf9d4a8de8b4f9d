/*
 * Keeps user-editable settings in Xamarin.Essentials Preferences, each keyed by its property name,
 * and falls back to the injected defaults when nothing has been saved. Setters for stored settings
 * save the value and then raise PreferencesChanged. DeviceName, UseSpeakerphone and
 * InactivityTimeout are never stored: they read the defaults, and their setters throw
 * NotSupportedException. The defaults object is cast to IPreferences on every read, so it must
 * implement that interface.
 */
using System;
using Xamarin.Essentials;
using HeadExtension.Core.Services;

namespace RemoteApp.Forms.Services
{
    public class EditablePreferences : IEditablePreferences
    {
        private readonly IDefaultPreferences _defaultPreferences;

        public EditablePreferences(IDefaultPreferences defaultPreferences)
        {
            _defaultPreferences = defaultPreferences;
        }

        //Fields that should be editable that appear in settings:

        public string RadioIPAddress
        {
            // The key is nameof the property, so renaming the property leaves earlier saved values
            // unread and the default is returned instead.
            get => Preferences.Get(nameof(RadioIPAddress), ((IPreferences)_defaultPreferences).RadioIPAddress);
            set
            {
                Preferences.Set(nameof(RadioIPAddress), value);
                // Raised after the value is saved, so handlers that read the property see the new
                // value. It fires even when the value did not change.
                PreferencesChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Always the default value, and any assignment throws.
        /// </summary>
        public string DeviceName { get => ((IPreferences)_defaultPreferences).DeviceName; set => throw new NotSupportedException(); }

        public bool UseSpeakerphone { get => ((IPreferences)_defaultPreferences).UseSpeakerphone; set => throw new NotSupportedException(); }

        public int InactivityTimeout { get => ((IPreferences)_defaultPreferences).InactivityTimeout; set => throw new NotSupportedException(); }

        public bool UseGatewayIPAddress
        {
            get
            {
                return Preferences.Get(nameof(UseGatewayIPAddress), ((IPreferences)_defaultPreferences).UseGatewayIPAddress);
            }
            set
            {
                Preferences.Set(nameof(UseGatewayIPAddress), value);
                PreferencesChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public bool BackgroundOperationEnabled
        {
            get
            {
                return Preferences.Get(nameof(BackgroundOperationEnabled), ((IPreferences)_defaultPreferences).BackgroundOperationEnabled);
            }
            set
            {
                Preferences.Set(nameof(BackgroundOperationEnabled), value);
                PreferencesChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public bool SilentMode
        {
            get
            {
                return Preferences.Get(nameof(SilentMode), ((IPreferences)_defaultPreferences).SilentMode);
            }
            set
            {
                Preferences.Set(nameof(SilentMode), value);
                PreferencesChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Carries no information on which setting changed, so handlers must re-read the values
        /// they need.
        /// </summary>
        public event EventHandler PreferencesChanged;
    }
}
