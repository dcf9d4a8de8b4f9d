using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using HeadExtension.Core.Services;

namespace HeadExtension.Core.Rtp
{
    /// <summary>
    /// Joins the receiver, which listens on a local port chosen at construction, and the sender,
    /// which sends the microphone to the radio's address at RemotePort.
    /// </summary>
    public class RtpAudio : IRtpAudio
    {
        private readonly IRtpSender _sender;
        private readonly IRtpReceiver _receiver;
        private readonly IRadioCommandService _radioCommandService;
        private readonly int _localPort;
        private int _remotePort;

        public RtpAudio(IRtpSender sender, IRtpReceiver receiver, IRadioCommandService radioCommandService)
        {
            _sender = sender;
            _receiver = receiver;
            _radioCommandService = radioCommandService;

            // The radio learns the port at registration, before Start binds it, so a free port is
            // picked now by letting the system choose one.
            using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                socket.Bind(new IPEndPoint(IPAddress.Any, 0));
                _localPort = ((IPEndPoint)socket.LocalEndPoint).Port;
            }
        }

        public int RemotePort
        {
            set => _remotePort = value;
        }

        public uint SsrcIdentifier => _sender.SsrcIdentifier;

        /// <summary>
        /// Each call rebinds the receiver; the sender starts (or reconnects) only once RemotePort
        /// is known.
        /// </summary>
        public async Task Start()
        {
            // With a player that is not event driven the receiver's task lasts as long as
            // playback, so it is awaited only when it has already ended, which surfaces a bind
            // failure.
            var receiving = _receiver.Start(_localPort);
            if (receiving.IsCompleted)
            {
                await receiving;
            }

            if (_remotePort != 0)
            {
                await _sender.Start(_radioCommandService.UnifyVehicleAddress, _remotePort);
            }
        }

        public void Stop()
        {
            _sender.Stop();
            _receiver.Stop();
        }

        public void Mute()
        {
            _sender.Mute();
        }

        public void Unmute()
        {
            _sender.Unmute();
        }

        public string GetLocalPort()
        {
            return _localPort.ToString(CultureInfo.InvariantCulture);
        }
    }
}
