/*
 * Tracks the emergency call state that the radio command service reports, and adds audio control
 * and a running duration to it. A start event records the start time, unmutes audio, sets
 * emergency mode, raises EmergencyCallStarted and then runs a once-a-second loop that updates the
 * duration. An end event or a disconnect mutes audio, clears the mode and raises
 * EmergencyCallEnded, and the loop stops at its next check. ActivateEmergency only passes the
 * request on, so the state here changes only when the radio reports a start.
 */
using System;
using System.Threading.Tasks;

namespace HeadExtension.Core.Services
{
    public class EmergencyService : IEmergencyService
    {
        private readonly IRadioCommandService _radioCommandService;
        private readonly IRtpAudio _rtpAudio;
        private readonly IDateTimeService _dateTimeService;
        private readonly IDelayService _delayService;
        /// <summary>
        /// Read by the timer loop after each awaited delay and written by the event handlers.
        /// </summary>
        private volatile bool _emergencyMode;
        private TimeSpan _emergencyDuration;
        public DateTime _emergencyStartTime;

        public event EventHandler EmergencyCallStarted;
        public event EventHandler EmergencyCallEnded;
        public event EventHandler EmergencySupportChanged;
        public event EventHandler EmergencyCallDurationChanged;

        public EmergencyService(IRadioCommandService radioCommandService, IRtpAudio audio, IDateTimeService dateTimeService, IDelayService delayService)
        {
            _radioCommandService = radioCommandService;
            _rtpAudio = audio;
            _dateTimeService = dateTimeService;
            _delayService = delayService;

            _radioCommandService.EmergencyCallStarted += RadioCommandService_EmergencyCallStarted;
            _radioCommandService.EmergencyCallEnded += RadioCommandService_EmergencyCallEnded;
            _radioCommandService.EmergencySupportChanged += RadioCommandService_EmergencySupportChanged;
            _radioCommandService.Disconnected += RadioCommandService_Disconnected;
        }

        private void RadioCommandService_EmergencySupportChanged(object sender, EventArgs e)
        {
            EmergencySupportChanged?.Invoke(this, e);
        }

        public bool EmergencySupported => _radioCommandService.EmergencySupported;

        public bool EmergencyMode => _emergencyMode;

        public TimeSpan EmergencyDuration => _emergencyDuration;

        async Task RunEmergencyTimer()
        {
            while (_emergencyMode)
            {
                // For example, a start at 10:00:00 and a current time of 10:00:03.5 give a
                // duration of 3.5 seconds.
                _emergencyDuration = _dateTimeService.UtcNow.Subtract(_emergencyStartTime);

                EmergencyCallDurationChanged?.Invoke(this, EventArgs.Empty);

                // If the mode is cleared during this delay, the loop exits at its next check
                // without raising another duration event.
                await _delayService.Delay(1000);
            }
        }

        void ClearEmergency(EventArgs e)
        {
            _rtpAudio.Mute();
            // Runs whether or not an emergency is active, so every disconnect mutes audio and
            // raises EmergencyCallEnded.
            _emergencyMode = false;
            EmergencyCallEnded?.Invoke(this, e);
        }

        private void RadioCommandService_Disconnected(object sender, EventArgs e)
        {
            ClearEmergency(e);
        }

        private void RadioCommandService_EmergencyCallEnded(object sender, EventArgs e)
        {
            ClearEmergency(e);
        }

        private async void RadioCommandService_EmergencyCallStarted(object sender, EventArgs e)
        {
            // A repeated start while active is ignored, which keeps the original start time and
            // prevents a second timer loop.
            if (_emergencyMode)
            {
                return;
            }

            _emergencyStartTime = _dateTimeService.UtcNow;

            _rtpAudio.Unmute();

            _emergencyMode = true;
            EmergencyCallStarted?.Invoke(this, e);

            await RunEmergencyTimer();
        }

        public Task<bool> ActivateEmergency()
        {
            return _radioCommandService.ActivateEmergency();
        }
    }
}
