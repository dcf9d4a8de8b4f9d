using System;

namespace HeadExtension.Core.Services
{
    /// <summary>
    /// The address of the radio to connect to.
    /// </summary>
    public interface IRadioAddressService
    {
        string RadioAddress { get; }

        event EventHandler RadioAddressChanged;
    }
}
