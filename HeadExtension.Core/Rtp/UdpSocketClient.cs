/*
 * Wraps a single UDP socket that Start and Close replace under a lock, while Send and Receive take
 * no lock and each work on one read of the current socket. Closing or replacing the socket makes a
 * blocked Receive on the old one return an empty span instead of throwing, so a receive loop can
 * tell a shutdown from a network error; a failure on a socket that is still current still
 * propagates.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace HeadExtension.Core.Rtp
{
    /// <summary>
    /// IUdpClient over one IPv4 UDP socket.
    /// </summary>
    public class UdpSocketClient : IUdpClient
    {
        private readonly object _lock = new object();
        /// <summary>
        /// Volatile so Send and Receive, which take no lock, see the socket that Start or Close
        /// last set.
        /// </summary>
        private volatile Socket _socket;

        public void Start(int port)
        {
            lock (_lock)
            {
                // The old socket is closed first so the same port can be bound again and a Receive
                // blocked on it is released.
                CloseSocket();

                var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                try
                {
                    socket.Bind(new IPEndPoint(IPAddress.Any, port));
                }
                catch (SocketException e)
                {
                    socket.Dispose();
                    throw new UdpClientException(e);
                }
                _socket = socket;
            }
        }

        public void Start()
        {
            Start(0);
        }

        public void Connect(string address, int port)
        {
            try
            {
                _socket.Connect(address, port);
            }
            catch (SocketException e)
            {
                throw new UdpClientException(e);
            }
        }

        public bool Send(byte[] packet)
        {
            // Read once so a concurrent Close cannot null the field between the check and the
            // send.
            var socket = _socket;
            if (socket == null || !socket.Connected)
            {
                return false;
            }

            try
            {
                socket.Send(packet);
            }
            catch (ObjectDisposedException)
            {
                return false;
            }

            return true;
        }

        public Span<byte> Receive(byte[] buffer)
        {
            var socket = _socket;
            if (socket == null)
            {
                // A null array converts to an empty span.
                return null;
            }

            try
            {
                var count = socket.Receive(buffer);
                return buffer.AsSpan(0, count);
            }
            catch (Exception e) when ((e is SocketException || e is ObjectDisposedException) && socket != _socket)
            {
                // Close or Start replaced the socket beneath the receive.
                return null;
            }
        }

        public void Close()
        {
            lock (_lock)
            {
                CloseSocket();
            }
        }

        private void CloseSocket()
        {
            var socket = _socket;
            _socket = null;
            socket?.Dispose();
        }
    }
}
