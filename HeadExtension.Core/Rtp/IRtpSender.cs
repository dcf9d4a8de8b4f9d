/*
 * Sends the outgoing RTP stream, named by SsrcIdentifier, to a remote address and port.
 */
using System.Threading.Tasks;

namespace HeadExtension.Core.Rtp
{
    public interface IRtpSender
    {
        Task Start(string address, int port);

        void Stop();

        void Mute();

        void Unmute();

        uint SsrcIdentifier { get; }
    }
}
