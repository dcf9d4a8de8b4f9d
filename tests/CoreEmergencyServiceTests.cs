/*
 * Drives EmergencyService with a FakeRadio, a FakeRtpAudio, a settable clock and a delay that the
 * test steps by hand. It checks that an emergency start unmutes audio, raises one start event and
 * reports zero duration. Each Tick updates the duration from the clock. An emergency-end event and
 * a disconnect both mute audio, raise one end event and freeze the duration.
 */
using System;
using HeadExtension.Core.Services;
using Xunit;

namespace HeadExtension.Tests
{
    public class CoreEmergencyServiceTests
    {
        private readonly FakeRadio _radio = new();
        private readonly FakeRtpAudio _audio = new();
        private readonly FakeDateTimeService _clock = new();
        private readonly FakeDelayService _delay = new();
        private readonly EmergencyService _service;
        /// <summary>
        /// Counters bumped by the handlers wired in the constructor; xUnit builds a fresh instance
        /// for each test case, including each InlineData row, so they start at zero every time.
        /// </summary>
        private int _started, _ended, _ticks;

        public CoreEmergencyServiceTests()
        {
            _service = new EmergencyService(_radio, _audio, _clock, _delay);
            _service.EmergencyCallStarted += (_, _) => _started++;
            _service.EmergencyCallEnded += (_, _) => _ended++;
            _service.EmergencyCallDurationChanged += (_, _) => _ticks++;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void EmergencyUnmutesCountsItsDurationAndEndsOnEndOrDisconnect(bool byDisconnect)
        {
            _radio.RaiseEmergencyCallStarted();

            Assert.True(_service.EmergencyMode);
            Assert.False(_audio.Muted);
            Assert.Equal(1, _started);
            Assert.Equal(TimeSpan.Zero, _service.EmergencyDuration);

            // The clock is moved before Tick releases the service's pending Delay, so the duration
            // read after that step is 12:00:02 minus 12:00:00, two seconds.
            _clock.UtcNow = _clock.UtcNow.AddSeconds(2);
            _delay.Tick();
            Assert.Equal(TimeSpan.FromSeconds(2), _service.EmergencyDuration);
            // Two duration events are expected by now, although Tick has run only once.
            Assert.Equal(2, _ticks);

            // A second start while active keeps the first start time and timer.
            _radio.RaiseEmergencyCallStarted();
            Assert.Equal(1, _started);

            // The InlineData value picks which of the two radio events ends the emergency.
            if (byDisconnect) _radio.RaiseDisconnected(); else _radio.RaiseEmergencyCallEnded();

            Assert.False(_service.EmergencyMode);
            Assert.True(_audio.Muted);
            Assert.Equal(1, _ended);

            // After the end, another clock step and Tick must neither raise a duration event nor
            // move the duration past the two seconds it had.
            _clock.UtcNow = _clock.UtcNow.AddSeconds(1);
            _delay.Tick();
            Assert.Equal(2, _ticks);
            Assert.Equal(TimeSpan.FromSeconds(2), _service.EmergencyDuration);
        }
    }
}
