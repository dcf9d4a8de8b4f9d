using System;
using System.Threading.Tasks;
using HeadExtension.Core.Rtp;

namespace HeadExtension.Core.Services
{
    /// <summary>
    /// The speaker: plays 16-bit mono samples, either handed to Play or pulled through the
    /// registered callback when IsEventDriven.
    /// </summary>
    public interface IAudioPlayer
    {
        bool IsEventDriven { get; }

        void RegisterAudioCallback(Func<(short[] buffer, Action<JitterBufferEntry> returnfunc, JitterBufferEntry entry)> audioCallback);

        void Start();

        void Stop();

        Task Play(short[] data);

        void Mute();

        void Unmute();
    }
}
