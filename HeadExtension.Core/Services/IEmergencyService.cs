using System;
using System.Threading.Tasks;

namespace HeadExtension.Core.Services
{
    /// <summary>
    /// The radio's emergency state and its duration while a call lasts.
    /// </summary>
    public interface IEmergencyService
    {
        event EventHandler EmergencyCallStarted;
        event EventHandler EmergencyCallEnded;
        event EventHandler EmergencySupportChanged;
        event EventHandler EmergencyCallDurationChanged;

        bool EmergencySupported { get; }
        bool EmergencyMode { get; }
        TimeSpan EmergencyDuration { get; }

        Task<bool> ActivateEmergency();
    }
}
