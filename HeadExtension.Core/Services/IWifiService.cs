using System;

namespace HeadExtension.Core.Services
{
    /// <summary>
    /// The gateway address of the Wi-Fi network the device is on.
    /// </summary>
    public interface IWifiService
    {
        string GatewayAddress { get; }

        event EventHandler GatewayAddressChanged;
    }
}
