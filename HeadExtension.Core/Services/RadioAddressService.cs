/*
 * Resolves the radio's IP address from preferences or from the Wi-Fi gateway, caches it, and
 * raises RadioAddressChanged only when a preference or gateway change gives a different address.
 */
using System;

namespace HeadExtension.Core.Services
{
    public class RadioAddressService : IRadioAddressService
    {
        private readonly IEditablePreferences _preferences;
        private readonly IWifiService _wifiService;

        /// <summary>
        /// Null until first read or first update; a null result is fetched again on the next read.
        /// </summary>
        private string _currentIPAddress;

        public event EventHandler RadioAddressChanged;

        public RadioAddressService(IEditablePreferences preferences, IWifiService wifiService)
        {
            _preferences = preferences;
            _wifiService = wifiService;

            _wifiService.GatewayAddressChanged += OnGatewayAddressChanged;
            _preferences.PreferencesChanged += OnPreferencesChanged;
        }

        /// <summary>
        /// The getter fills the cache without raising RadioAddressChanged.
        /// </summary>
        public string RadioAddress
        {
            get
            {
                if (_currentIPAddress == null)
                {
                    _currentIPAddress = GetAddress();
                }
                return _currentIPAddress;
            }
        }

        private void OnPreferencesChanged(object sender, EventArgs e)
        {
            UpdateAddress();
        }

        private string GetAddress()
        {
            if (!_preferences.UseGatewayIPAddress)
            {
                return _preferences.RadioIPAddress;
            }

            return _wifiService.GatewayAddress;
        }

        /// <summary>
        /// Compares against the cached value, so repeated notifications with the same address raise
        /// no event.
        /// </summary>
        private void UpdateAddress()
        {
            var address = GetAddress();
            if (_currentIPAddress == address)
            {
                return;
            }

            _currentIPAddress = address;
            RadioAddressChanged?.Invoke(this, EventArgs.Empty);
        }

        private void OnGatewayAddressChanged(object sender, EventArgs e)
        {
            UpdateAddress();
        }
    }
}
