using System;

namespace HeadExtension.Core.Services
{
    /// <summary>
    /// The microphone: 16-bit mono samples at RtpAudioSettings.SampleRate, either read in
    /// packets or pushed through the registered callback when IsEventDriven.
    /// </summary>
    public interface IAudioRecorder
    {
        bool IsEventDriven { get; }

        void RegisterAudioCallback(Action<short[]> audioCallback);

        void Start();

        void Read(short[] buffer);

        void Mute();

        void Unmute();
    }
}
