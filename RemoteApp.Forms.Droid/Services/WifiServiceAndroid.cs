/*
 * Keeps the process bound to a Wi-Fi network and tracks the Wi-Fi DHCP gateway as a string. Each
 * bind or unbind sends a NetworkChangedMessage through the messenger. The gateway is then read
 * again, and GatewayAddressChanged is raised on the main thread only when the value differs. The
 * gateway is also read once in the constructor, so GatewayAddress has a value before any callback
 * arrives.
 */
using Android.Content;
using Android.Net;
using Android.OS;
using HeadExtension.Core.Messages;
using HeadExtension.Core.Services;
using System;
using System.Net;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace RemoteApp.Forms.Droid.Services
{
    /// <summary>
    /// Follows every network through one callback registered in the constructor and binds the whole
    /// process to the most recent Wi-Fi network until that network is lost.
    /// </summary>
    public class WifiServiceAndroid : ConnectivityManager.NetworkCallback, IWifiService
    {
        private readonly ConnectivityManager _connectivityManager;
        private readonly Android.Net.Wifi.WifiManager _wifiManager;
        private readonly IMessenger _messenger;
        private Network _currentBoundNetwork;

        private string _gatewayAddress;
        public string GatewayAddress => _gatewayAddress;
        public event EventHandler GatewayAddressChanged;

        public WifiServiceAndroid(Context context, IMessenger messenger)
        {
            _messenger = messenger;
            _connectivityManager = (ConnectivityManager)context.GetSystemService(Context.ConnectivityService);
            _wifiManager = (Android.Net.Wifi.WifiManager)context.GetSystemService(Context.WifiService);

            NetworkRequest.Builder builder = new NetworkRequest.Builder();
            // The request is built without any Wi-Fi filter, so callbacks arrive for other
            // transports too. OnCapabilitiesChanged filters them to Wi-Fi.
            _connectivityManager.RegisterNetworkCallback(builder.Build(), this);

            _gatewayAddress = GetGatewayAddress();
        }

        public override void OnAvailable(Network network)
        {
            base.OnAvailable(network);
        }

        /// <summary>
        /// Because this is async void, the callback returns to Android at the first await, and the
        /// gateway update finishes afterwards.
        /// </summary>
        public override async void OnCapabilitiesChanged(Network network, NetworkCapabilities networkCapabilities)
        {
            base.OnCapabilitiesChanged(network, networkCapabilities);
            if (networkCapabilities.HasTransport(TransportType.Wifi))
            {
                // Capability changes such as signal-strength updates fire repeatedly for the same
                // network. Matching handles skip rebinding and resending the message.
                if (_currentBoundNetwork?.NetworkHandle == network.NetworkHandle)
                {
                    return;
                }

                // A different Wi-Fi network replaces the previous binding, so the most recent one
                // wins.
                _currentBoundNetwork = network;

                // BindProcessToNetwork exists from API 23; older versions use the static
                // SetProcessDefaultNetwork.
                if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
                {
                    _connectivityManager.BindProcessToNetwork(network);
                }   
                else
                {
                    ConnectivityManager.SetProcessDefaultNetwork(network);
                }

                _messenger.Send(new NetworkChangedMessage(this));

                await UpdateGatewayAddress();
            }
        }

        /// <summary>
        /// When the bound Wi-Fi network is lost, the process is unbound so its sockets use the
        /// remaining default network, and the gateway address is read again.
        /// </summary>
        public override async void OnLost(Network network)
        {
            base.OnLost(network);
            // Losing any other network, such as mobile data, leaves the current binding untouched.
            if (_currentBoundNetwork?.NetworkHandle != network.NetworkHandle)
            {
                return;
            }

            _currentBoundNetwork = null;

            if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
            {
                _connectivityManager.BindProcessToNetwork(null);
            }
            else
            {
                ConnectivityManager.SetProcessDefaultNetwork(null);
            }

            _messenger.Send(new NetworkChangedMessage(this));

            await UpdateGatewayAddress();
        }

        private async Task UpdateGatewayAddress()
        {
            var gatewayAddress = GetGatewayAddress();

            // This is string value equality, so a change from null to an address counts as a
            // change, and so does a change back to null.
            if (gatewayAddress != _gatewayAddress)
            {
                _gatewayAddress = gatewayAddress;
                
                // Handlers run on the main thread because network callbacks arrive on a background
                // thread.
                await MainThread.InvokeOnMainThreadAsync(() => GatewayAddressChanged?.Invoke(this, EventArgs.Empty));
            }
        }

        private string GetGatewayAddress()
        {
            var dhcp = _wifiManager.DhcpInfo;

            if (dhcp.Gateway == 0)
            {
                return null;
            }

            return new IPAddress(BitConverter.GetBytes(dhcp.Gateway)).ToString();
        }

        public override void OnLinkPropertiesChanged(Network network, LinkProperties linkProperties)
        {
            base.OnLinkPropertiesChanged(network, linkProperties);
        }

        public override void OnBlockedStatusChanged(Network network, bool blocked)
        {
            base.OnBlockedStatusChanged(network, blocked);
        }
    }
}
