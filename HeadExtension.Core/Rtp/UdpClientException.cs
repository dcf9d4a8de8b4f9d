/*
 * Wraps a SocketException, reusing its message and exposing the original through SocketException.
 */
using System;
using System.Net.Sockets;

namespace HeadExtension.Core.Rtp
{
    public class UdpClientException : Exception
    {
        public UdpClientException(SocketException exception) : base(exception.Message) => SocketException = exception;

        public SocketException SocketException { get; }
    }
}
