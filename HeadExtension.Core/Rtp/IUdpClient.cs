using System;

namespace HeadExtension.Core.Rtp
{
    /// <summary>
    /// One UDP socket. Start and Connect throw UdpClientException when they fail.
    /// </summary>
    public interface IUdpClient
    {
        /// <summary>
        /// Binds to the given local port, closing the socket that was open.
        /// </summary>
        void Start(int port);

        /// <summary>
        /// Binds to any free local port, closing the socket that was open.
        /// </summary>
        void Start();

        void Connect(string address, int port);

        /// <summary>
        /// Returns false when the socket is not started and connected.
        /// </summary>
        bool Send(byte[] packet);

        /// <summary>
        /// Blocks until a datagram arrives and returns it within buffer. Returns an empty span
        /// when the socket is closed or replaced by Close or Start.
        /// </summary>
        Span<byte> Receive(byte[] buffer);

        void Close();
    }
}
