// Stands in for the CoAP library's UDP endpoint: one socket, a receive loop, retransmission of confirmable
// requests and matching of responses by message id (piggybacked) and token (separate responses, notifications).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace CoAP.Net
{
    public class CoAPEndPoint : IEndPoint
    {
        private const int _maxRetransmit = 4;
        private const int _recentCount = 100;

        private readonly int _port;
        private readonly CoapConfig _config;
        private readonly object _lock = new object();
        private readonly Random _random = new Random();
        private readonly Dictionary<int, Exchange> _byMessageId = new Dictionary<int, Exchange>();
        private readonly Dictionary<string, Exchange> _byToken = new Dictionary<string, Exchange>();
        // Confirmable messages already handled, so a retransmission is acknowledged but not delivered twice.
        private readonly Queue<string> _recent = new Queue<string>();
        private readonly HashSet<string> _recentSet = new HashSet<string>();
        private Socket _socket;
        private int _nextMessageId;
        private volatile bool _disposed;

        public CoAPEndPoint(int port, CoapConfig config)
        {
            _port = port;
            _config = config;
            _nextMessageId = _random.Next(0x10000);
        }

        public event EventHandler<SocketException> SocketErrorOccured;

        public void Start()
        {
            _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            _socket.Bind(new IPEndPoint(IPAddress.Any, _port));
            new Thread(ReceiveLoop) { IsBackground = true, Name = "CoAP receive" }.Start();
        }

        public void Dispose()
        {
            List<Exchange> exchanges;
            lock (_lock)
            {
                if (_disposed)
                {
                    return;
                }
                _disposed = true;
                exchanges = _byMessageId.Values.Concat(_byToken.Values).Distinct().ToList();
                _byMessageId.Clear();
                _byToken.Clear();
                foreach (var exchange in exchanges)
                {
                    exchange.Timer?.Dispose();
                }
            }
            _socket?.Dispose();
            foreach (var exchange in exchanges)
            {
                exchange.Request.OnCancelled();
            }
        }

        /// <summary>Sends the request as a confirmable message; throws OperationCanceledException once disposed.</summary>
        internal void Send(Request request)
        {
            // The whole payload goes out in one datagram. Unlike the CoAP library's stack, nothing
            // here splits requests or reassembles responses with the Block1 and Block2 options.
            var destination = request.GetDestination();
            Exchange exchange;
            byte[] datagram;
            lock (_lock)
            {
                if (_disposed || _socket == null)
                {
                    throw new OperationCanceledException("The endpoint is stopped");
                }
                if (request.Token == null)
                {
                    request.Token = new byte[4];
                    _random.NextBytes(request.Token);
                }
                request.ID = _nextMessageId;
                _nextMessageId = (_nextMessageId + 1) & 0xFFFF;
                datagram = request.ToMessage(request.ID).Encode();
                exchange = new Exchange
                {
                    Request = request,
                    Destination = destination,
                    Datagram = datagram,
                    Timeout = (int)(_config.AckTimeout * (1 + _random.NextDouble() * (_config.AckTimeoutScale - 1)))
                };
                _byMessageId[request.ID] = exchange;
                _byToken[Key(request.Token)] = exchange;
                exchange.Timer = new Timer(_ => Retransmit(exchange), null, exchange.Timeout, Timeout.Infinite);
            }
            try
            {
                SendDatagram(datagram, destination);
            }
            catch (ObjectDisposedException) when (_disposed)
            {
                Forget(request);
                throw new OperationCanceledException("The endpoint is stopped");
            }
            catch
            {
                Forget(request);
                throw;
            }
        }

        /// <summary>Stops retransmitting the request and forgets its token; later messages for it get RST.</summary>
        internal void Forget(Request request)
        {
            lock (_lock)
            {
                if (_byMessageId.TryGetValue(request.ID, out var exchange) && exchange.Request == request)
                {
                    _byMessageId.Remove(request.ID);
                    exchange.Timer.Dispose();
                }
                if (request.Token != null && _byToken.TryGetValue(Key(request.Token), out exchange) && exchange.Request == request)
                {
                    _byToken.Remove(Key(request.Token));
                }
            }
        }

        private void Retransmit(Exchange exchange)
        {
            var failed = false;
            lock (_lock)
            {
                if (!_byMessageId.TryGetValue(exchange.Request.ID, out var current) || current != exchange)
                {
                    return;
                }
                if (exchange.Attempts == _maxRetransmit)
                {
                    _byMessageId.Remove(exchange.Request.ID);
                    _byToken.Remove(Key(exchange.Request.Token));
                    exchange.Timer.Dispose();
                    failed = true;
                }
                else
                {
                    exchange.Attempts++;
                    exchange.Timeout *= 2;
                    exchange.Timer.Change(exchange.Timeout, Timeout.Infinite);
                }
            }
            if (failed)
            {
                exchange.Request.OnTimedOut();
                return;
            }
            try
            {
                SendDatagram(exchange.Datagram, exchange.Destination);
            }
            catch (Exception exception)
            {
                Forget(exchange.Request);
                exchange.Request.OnException(exception);
            }
        }

        private void SendDatagram(byte[] datagram, IPEndPoint destination)
        {
            try
            {
                _socket.SendTo(datagram, destination);
            }
            catch (SocketException exception)
            {
                SocketErrorOccured?.Invoke(this, exception);
                throw;
            }
        }

        private void ReceiveLoop()
        {
            var buffer = new byte[65536];
            while (!_disposed)
            {
                EndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                int length;
                try
                {
                    length = _socket.ReceiveFrom(buffer, ref remote);
                }
                catch (Exception exception) when (_disposed && (exception is SocketException || exception is ObjectDisposedException))
                {
                    return;
                }
                catch (SocketException exception)
                {
                    SocketErrorOccured?.Invoke(this, exception);
                    // An ICMP unreachable from an earlier send is reported here; the socket still works.
                    if (exception.SocketErrorCode == SocketError.ConnectionReset)
                    {
                        continue;
                    }
                    return;
                }

                CoapMessage message;
                try
                {
                    message = CoapMessage.Decode(buffer, length);
                }
                catch (FormatException)
                {
                    continue;
                }
                try
                {
                    Receive(message, (IPEndPoint)remote);
                }
                catch (SocketException)
                {
                    // Reported through SocketErrorOccured by SendDatagram.
                }
                catch (ObjectDisposedException) when (_disposed)
                {
                    return;
                }
            }
        }

        private void Receive(CoapMessage message, IPEndPoint remote)
        {
            if (message.Type == MessageType.ACK || message.Type == MessageType.RST)
            {
                ReceiveReply(message);
                return;
            }
            if (!message.IsResponse)
            {
                // A request or a ping: this endpoint serves nothing.
                if (message.Type == MessageType.CON)
                {
                    SendDatagram(CoapMessage.CreateRst(message).Encode(), remote);
                }
                return;
            }

            Exchange exchange;
            var known = true;
            lock (_lock)
            {
                if (message.Type == MessageType.CON && !Remember(remote + "/" + message.MessageId))
                {
                    exchange = null;
                }
                else if (_byToken.TryGetValue(Key(message.Token), out exchange))
                {
                    if (!exchange.Request.KeepsToken)
                    {
                        _byToken.Remove(Key(message.Token));
                    }
                    // A separate response means the request arrived, even if its ACK was lost.
                    if (_byMessageId.TryGetValue(exchange.Request.ID, out var current) && current == exchange)
                    {
                        _byMessageId.Remove(exchange.Request.ID);
                        exchange.Timer.Dispose();
                    }
                }
                else
                {
                    known = false;
                }
            }
            if (!known)
            {
                SendDatagram(CoapMessage.CreateRst(message).Encode(), remote);
            }
            else if (message.Type == MessageType.CON)
            {
                SendDatagram(CoapMessage.CreateAck(message).Encode(), remote);
            }
            // Each notification is delivered in arrival order. The Observe number is never
            // compared, so an older notification that arrives late is not dropped, unlike the
            // freshness rule of RFC 7641.
            exchange?.Request.OnResponse(new Response(message));
        }

        private void ReceiveReply(CoapMessage message)
        {
            Exchange exchange;
            lock (_lock)
            {
                if (!_byMessageId.TryGetValue(message.MessageId, out exchange))
                {
                    return;
                }
                _byMessageId.Remove(message.MessageId);
                exchange.Timer.Dispose();
                if (message.Type == MessageType.RST || (!message.IsEmpty && !exchange.Request.KeepsToken))
                {
                    _byToken.Remove(Key(exchange.Request.Token));
                }
            }
            if (message.Type == MessageType.RST)
            {
                exchange.Request.OnRejected();
            }
            else if (!message.IsEmpty)
            {
                exchange.Request.OnResponse(new Response(message));
            }
        }

        private bool Remember(string key)
        {
            if (!_recentSet.Add(key))
            {
                return false;
            }
            _recent.Enqueue(key);
            if (_recent.Count > _recentCount)
            {
                _recentSet.Remove(_recent.Dequeue());
            }
            return true;
        }

        private static string Key(byte[] token) => BitConverter.ToString(token);

        private class Exchange
        {
            public Request Request;
            public IPEndPoint Destination;
            public byte[] Datagram;
            public Timer Timer;
            public int Timeout;
            public int Attempts;
        }
    }
}
