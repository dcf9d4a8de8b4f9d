// Stands in for the CoAP library's endpoint interface.
using System;
using System.Net.Sockets;

namespace CoAP.Net
{
    public interface IEndPoint : IDisposable
    {
        event EventHandler<SocketException> SocketErrorOccured;

        void Start();
    }
}
