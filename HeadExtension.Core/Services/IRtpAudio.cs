using System.Threading.Tasks;

namespace HeadExtension.Core.Services
{
    /// <summary>
    /// The call's audio: the microphone stream sent to the radio and the radio's stream played
    /// back.
    /// </summary>
    public interface IRtpAudio
    {
        int RemotePort { set; }

        uint SsrcIdentifier { get; }

        Task Start();

        void Stop();

        void Mute();

        void Unmute();

        string GetLocalPort();
    }
}
