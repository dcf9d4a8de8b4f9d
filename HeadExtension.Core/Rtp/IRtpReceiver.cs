/*
 * Receives RTP on a local port from Start until Stop.
 */
using System.Threading.Tasks;

namespace HeadExtension.Core.Rtp
{
    public interface IRtpReceiver
    {
        Task Start(int port);

        void Stop();
    }
}
